/*
 * Deletes the wall or floor sleeves that a new placement run replaces, keeps the ones it must not
 * remove, and records what it kept as a note for the dialog. DeleteExistingSleevesScoped builds a
 * ReplaceScope from the run's boxes, unique ids and damper slab reads. It then walks every
 * sleeve-class element, filters it by kind, height band and damper rules, asks WhyKeepSleeve and
 * CanEditSleeve, and removes the rest together with their points. ReadOpening, HostSpan and
 * BoreSolid model a sleeve's opening as a solid and intersect it with host solids; RunsThrough
 * does the same with a part's solids. HostSpan caches hosts in the shared _measure scope and
 * appends reasons to its WholeLength list, and the note reports the reasons added during the pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using FentaRel.Helpers;
using FentaRel.Models;

namespace FentaRel.Services
{
    public partial class SleeveService
    {
        // ---------- scoped replacement ----------
        /// <summary>Deletes the already-placed wall or floor sleeves the coming run replaces. It keeps a sleeve that another
        /// part still passes through, that could not be measured, that FentaRel did not place or that cannot be edited.
        /// What was kept is summed up in <see cref="LastReplaceNote"/>.</summary>
        private void DeleteExistingSleevesScoped(IList<Element> scopeMeps, double? minZFt, double? maxZFt, bool floorKind,
                                                 Func<Element, DamperSlabRead> damperSlab = null,
                                                 ISet<ElementId> takenAlong = null)
        {
            // The note is cleared before the early return, so a call that has nothing to scope
            // never leaves text from an earlier run.
            _lastReplaceNote = "";
            if ((scopeMeps == null || scopeMeps.Count == 0) && !minZFt.HasValue && !maxZFt.HasValue)
                return;

            // The run's bounding box; its height range gets a 5 ft margin:
            double nX = double.MaxValue, nY = double.MaxValue, nZ = double.MaxValue;
            double xX = double.MinValue, xY = double.MinValue, xZ = double.MinValue;
            // any stays false when no part yields a box. The box values then keep their sentinels,
            // and the Z limits below fall back to the given bounds or to the extreme doubles.
            bool any = false;
            if (scopeMeps != null)
                foreach (Element m in scopeMeps)
                {
                    BoundingBoxXYZ bb = null;
                    // get_BoundingBox(null) gives the model box. A part that throws or has no box
                    // is simply left out of the run's box.
                    try { bb = m?.get_BoundingBox(null); } catch { }
                    if (bb == null) continue;
                    any = true;
                    nX = Math.Min(nX, bb.Min.X); nY = Math.Min(nY, bb.Min.Y); nZ = Math.Min(nZ, bb.Min.Z);
                    xX = Math.Max(xX, bb.Max.X); xY = Math.Max(xY, bb.Max.Y); xZ = Math.Max(xZ, bb.Max.Z);
                }
            // Worked example: parts span Z 10 to 20 ft, minZFt is null and maxZFt is 30. Then loZ
            // = 10 - 5 = 5, and hiZ starts at 30 and is clamped below to min(30, 25) = 25. A
            // maxZFt of positive infinity counts as unset, which gives 25 directly.
            double loZ = minZFt ?? (any ? nZ - 5 : double.MinValue);
            double hiZ = maxZFt.HasValue && !double.IsPositiveInfinity(maxZFt.Value) ? maxZFt.Value
                       : (any ? xZ + 5 : double.MaxValue);
            // A given bound is only ever narrowed to the padded box, never widened. For example,
            // minZFt 0 with nZ 10 gives loZ 5.
            if (any && minZFt.HasValue) loZ = Math.Max(loZ, nZ - 5);
            if (any && maxZFt.HasValue && !double.IsPositiveInfinity(maxZFt.Value)) hiZ = Math.Min(hiZ, xZ + 5);

            // The run's parts, by unique id:
            var runUids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (scopeMeps != null)
                foreach (Element r in scopeMeps)
                {
                    // Ids compare case-insensitively, so duplicates collapse. A null part, an
                    // empty id or a throwing lookup is skipped.
                    try { if (!string.IsNullOrEmpty(r?.UniqueId)) runUids.Add(r.UniqueId); } catch { }
                }

            // The run's parts, less those taken along:
            HashSet<string> pickUids = runUids;
            // pickUids is the same set object as runUids until something is taken along. The copy
            // lets taken-along parts leave the picked set while runUids still holds every part of
            // the run.
            if (takenAlong != null && takenAlong.Count > 0 && scopeMeps != null)
            {
                pickUids = new HashSet<string>(runUids, StringComparer.OrdinalIgnoreCase);
                foreach (Element m in scopeMeps)
                {
                    try { if (m != null && takenAlong.Contains(m.Id) && !string.IsNullOrEmpty(m.UniqueId))
                            pickUids.Remove(m.UniqueId); }
                    catch { }
                }
            }

            SleeveService.MeasureHost outside = null;
            bool outsideRead = false;

            int damperKept = 0, damperElsewhere = 0;

            List<BoundingBoxXYZ> excludedBoxes = null;
            bool excludedBoxesRead = false;

            // For a floor run: the dampers whose slab is read, and the box of the run's other parts:
            bool dampersInRun = false, anyOther = false;
            var pickedDampers = new List<DamperSlabRead>();
            double oNX = double.MaxValue, oNY = double.MaxValue, oNZ = double.MaxValue;
            double oXX = double.MinValue, oXY = double.MinValue, oXZ = double.MinValue;
            // This block runs only for a floor run that has a damper reader. Each part with a box
            // is either a damper (the reader returns non-null) or another part whose box widens
            // the O* box. A part without a box is skipped even if it is a damper.
            if (damperSlab != null && floorKind && scopeMeps != null)
                foreach (Element dr in scopeMeps)
                {
                    BoundingBoxXYZ db = null;
                    try { db = dr?.get_BoundingBox(null); } catch { }
                    if (db == null) continue;
                    DamperSlabRead dr2 = null;
                    // A reader that throws leaves dr2 null, so that part is treated as a
                    // non-damper and widens the other-parts box.
                    try { dr2 = damperSlab(dr); } catch { }
                    if (dr2 != null)
                    {
                        dampersInRun = true;
                        // A damper is picked only when its slab, in-run flag and point are all
                        // known and it is not taken along. Unpicked dampers still set
                        // dampersInRun.
                        if (dr2.Slab != null && dr2.InRun && dr2.Point != null && (takenAlong == null || !takenAlong.Contains(dr.Id)))
                            pickedDampers.Add(dr2);
                        continue;
                    }
                    anyOther = true;
                    oNX = Math.Min(oNX, db.Min.X); oNY = Math.Min(oNY, db.Min.Y); oNZ = Math.Min(oNZ, db.Min.Z);
                    oXX = Math.Max(oXX, db.Max.X); oXY = Math.Max(oXY, db.Max.Y); oXZ = Math.Max(oXZ, db.Max.Z);
                }

            // The scope bundles everything the per-sleeve tests read. Its DamperKept and
            // DamperElsewhere counters are filled by those tests and read back once the pass ends.
            var run = new ReplaceScope { MinZFt = minZFt, LoZ = loZ, HiZ = hiZ, Any = any, NX = nX, XX = xX, NY = nY, XY = xY, NZ = nZ, XZ = xZ,
                AnyOther = anyOther, ONX = oNX, OXX = oXX, ONY = oNY, OXY = oXY, ONZ = oNZ, OXZ = oXZ, PickUids = pickUids, RunUids = runUids,
                DamperSlab = damperSlab, FloorKind = floorKind, DampersInRun = dampersInRun, PickedDampers = pickedDampers };
            var victims = new List<ElementId>();
            // Indexed by keep code, going by the messages below: 0 means the parts are outside
            // this run, 1 another part still passes through, 2 could not be measured, 3 not placed
            // by FentaRel, and 4 in a model group or held by another user.
            var kept = new int[5];
            using (Measuring())
            {
                // The list's length before the pass, so that only the whole-length reasons added
                // by this pass are summarised.
                int wholeMark = _measure.WholeLength.Count;
                foreach (Element e in new FilteredElementCollector(_doc).WherePasses(SleeveClassFilter()).ToElements())
                {
                    // Each sleeve gets its own try. A regeneration failure is rethrown; any other
                    // exception skips that sleeve, which is then neither counted as kept nor
                    // deleted.
                    try
                    {
                        if (!ElementHelper.IsSleeve(e)) continue;
                        if (IsFootingSleeve(e)) continue;
                        // Footing sleeves are never touched here, and only sleeves of this run's
                        // kind (floor or wall) go on.
                        if (IsFloorSleeve(e) != floorKind) continue;

                        // A sleeve at a picked damper goes straight to the damper test. Any other
                        // sleeve must first lie in the run's Z band, then pass either the damper
                        // test for its parent's slab or the other-run window test.
                        DamperSlabRead taken = PickedDamperAt(e, run);
                        DamperSlabRead elsewhere = null;
                        if (taken == null)
                        {
                            if (!InRunBand(e, run)) continue;
                            elsewhere = DamperSlabOfParent(e, run);
                            if (elsewhere == null ? !InOtherRunWindow(e, run) : !ShouldReplaceForDamper(e, elsewhere, run)) continue;
                        }
                        else if (!ShouldReplaceForDamper(e, taken, run)) continue;

                        (int Code, string Detail)? keep = WhyKeepSleeve(e, run, taken);
                        if (keep == null)
                        {
                            string locked = CanEditSleeve(e);
                            if (locked != null)
                                keep = (4, locked.TrimEnd('.'));
                        }
                        if (keep != null)
                        {
                            kept[keep.Value.Code]++;
                            // Code 0 is only counted and summarised once below, while every other
                            // code is also logged per sleeve.
                            if (keep.Value.Code > 0)
                                DiagLog("Replace kept sleeve " + e.Id.Value + ": " + keep.Value.Detail + ".");
                            // The keep reason is stored on the damper read that led to this
                            // sleeve, keyed by the sleeve's id, together with the keeping element
                            // whenever KeeperOf returns one.
                            DamperSlabRead keeper = taken ?? elsewhere;
                            if (keeper != null)
                            {
                                keeper.Kept[e.Id] = keep.Value;
                                ElementId keepers = KeeperOf(keep.Value);
                                if (keepers != null) keeper.Keepers[e.Id] = keepers;
                            }
                            continue;
                        }
                        victims.Add(e.Id);
                    }
                    catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
                    catch { }
                }

                // The damper counters are copied from the scope here because the per-sleeve tests
                // raised them during the pass.
                damperKept = run.DamperKept; damperElsewhere = run.DamperElsewhere;
                if (kept[0] > 0)
                    DiagLog("Replace kept " + kept[0] + " sleeve(s) whose parts are outside this run.");
                // Builds a list joined as "a, b and c". Example: kept[1] = 2 and kept[4] = 1 give
                // "Replace kept 2 sleeves other parts still pass through and 1 sleeve in a model
                // group or held by another user."
                var keptParts = new List<string>();
                if (kept[1] > 0) keptParts.Add(kept[1] + (kept[1] == 1 ? " sleeve another part still passes through" : " sleeves other parts still pass through"));
                if (kept[2] > 0) keptParts.Add(kept[2] + (kept[2] == 1 ? " sleeve it could not measure" : " sleeves it could not measure"));
                if (kept[3] > 0) keptParts.Add(kept[3] + (kept[3] == 1 ? " opening family FentaRel did not place" : " opening families FentaRel did not place"));
                if (kept[4] > 0) keptParts.Add(kept[4] + (kept[4] == 1 ? " sleeve in a model group or held by another user" : " sleeves in model groups or held by other users"));
                if (keptParts.Count > 0)
                    _lastReplaceNote = "Replace kept " + (keptParts.Count == 1 ? keptParts[0]
                        : string.Join(", ", keptParts.Take(keptParts.Count - 1)) + " and " + keptParts[keptParts.Count - 1]) + ".";
                // Each further sentence is appended with a single space, and only when something
                // came before it.
                if (damperKept > 0)
                    _lastReplaceNote = (_lastReplaceNote.Length > 0 ? _lastReplaceNote + " " : "")
                        + "Replace kept " + damperKept + (damperKept == 1
                        ? " floor sleeve of a damper whose slab this run does not take: see the sleeve log."
                        : " floor sleeves of dampers whose slab this run does not take: see the sleeve log.");
                if (damperElsewhere > 0)
                    _lastReplaceNote = (_lastReplaceNote.Length > 0 ? _lastReplaceNote + " " : "")
                        + "Replace kept " + damperElsewhere + (damperElsewhere == 1
                        ? " floor sleeve of a damper that is not in the damper's slab: see the sleeve log."
                        : " floor sleeves of dampers that are not in those dampers' slabs: see the sleeve log.");

                // The reasons HostSpan added during this pass, one entry per sleeve that fell back
                // to its whole length. Distinct turns them into the list of causes, which is
                // joined the same way as above.
                var readWhole = _measure.WholeLength.Skip(wholeMark).ToList();
                if (readWhole.Count > 0)
                {
                    var kinds = readWhole.Distinct().ToList();
                    _lastReplaceNote = (_lastReplaceNote.Length > 0 ? _lastReplaceNote + " " : "")
                        + "Replace checked " + readWhole.Count + (readWhole.Count == 1
                            ? " sleeve over its whole length" : " sleeves over their whole length")
                        + " instead of the wall, slab or foundation depth, since "
                        + (kinds.Count == 1 ? kinds[0]
                            : string.Join(", ", kinds.Take(kinds.Count - 1)) + " and " + kinds[kinds.Count - 1]) + ".";
                }

                if (victims.Count > 0)
                {
                    // Unique ids are taken while the elements still exist, and user-set sizes are
                    // remembered before removal. If the batch removal reports failure, each sleeve
                    // is removed on its own instead.
                    var vUids = UidsOf(victims);
                    RememberUserSizedSleeves(_doc, victims);
                    if (!RemoveAllWithPoints(victims, vUids, "Replace: " + victims.Count + " sleeve(s)"))
                        foreach (var id in victims)
                            RemoveWithPoints(id);
                }
            }
        }

        /// <summary>What the last replacement kept, for the dialog.</summary>
        public string LastReplaceNote
        {
            // After any call to DeleteExistingSleevesScoped this is non-null, empty when nothing
            // was kept or the call returned early.
            get { return _lastReplaceNote; }
        }

        /// <summary>The opening a sleeve leaves. A DirectShape sleeve gives it from its frame, with its depth cut to the hosts
        /// it spans. Any other sleeve gives it from its visible solid's box, along the axis the capture or its comments carry.
        /// Null when neither can be read.</summary>
        private OpeningProbe ReadOpening(Element sleeve)
        {
            // A regeneration failure propagates; any other failure yields null, so the opening
            // counts as unreadable.
            try
            {
                // A DirectShape sleeve carries its own frame:
                if (sleeve is DirectShape own)
                {
                    // A DirectShape whose frame cannot be read falls through to the visible-solid
                    // path below.
                    SleeveFrame st = TryGetSleeveFrame(own);
                    if (st != null)
                    {
                        PenBasis(st.Axis, out XYZ own1, out XYZ own2, out XYZ own6);
                        double own3 = st.GeomLengthFt / 2;
                        // The probe spans ±half the geometric length along N. It is round with
                        // radius half of SolidD when SolidD is set, or else rectangular with
                        // half-sizes A and B.
                        var own4 = new OpeningProbe { C = st.Center, N = own1, U = own2, V = own6, Lo = -own3, Hi = own3, R = st.SolidD > 0 ? st.SolidD / 2 : 0, A = st.SolidW / 2, B = st.SolidH / 2 };
                        var own5 = HostSpan(own4, own3);
                        // Example: a length of 2 ft gives Lo -1 and Hi 1. If the hosts occupy -0.4
                        // to 0.4 along the axis, the opening is trimmed to that span; a null span
                        // keeps the full length.
                        if (own5 != null) { own4.Lo = own5.Value.Item1; own4.Hi = own5.Value.Item2; }
                        return own4;
                    }
                }

                if (!TryGetVisibleSleeveSolidBounds(sleeve, out BoundingBoxXYZ bb, out XYZ captureAxis) || bb == null)
                    return null;
                string comments = CommentsOf(sleeve);
                // The axis comes from the capture first, then from an axis segment in the
                // comments, and last is vertical when the comments mark a floor sleeve.
                XYZ axis = captureAxis ?? TryParseAxisSegment(comments) ?? (FloorMarked(comments) ? XYZ.BasisZ : null);
                if (axis == null || axis.GetLength() < 1e-9) return null;
                axis = axis.Normalize();
                XYZ ext = bb.Max - bb.Min;
                // The half-depth is the box extent projected onto the axis. For axis (1,0,0) and a
                // 3 by 1 by 1 ft box it is 1.5; a diagonal axis sums each |component| times its
                // extent.
                double half = (Math.Abs(axis.X) * ext.X + Math.Abs(axis.Y) * ext.Y + Math.Abs(axis.Z) * ext.Z) / 2;
                // Setting Bounds makes BoreSolid build the shrunk box instead of a bore along N.
                return new OpeningProbe { C = (bb.Min + bb.Max) * 0.5, N = axis, Bounds = bb, Lo = -half, Hi = half };
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch { return null; }
        }

        /// <summary>The span along the opening's axis, within ±<paramref name="half"/>, that the walls, slabs and foundations
        /// it passes through take up. The span is widened by what cuts those hosts. Null when no host is found or the span
        /// could not be measured; in the second case the reason is added to the measure's whole-length list.</summary>
        private (double lo, double hi)? HostSpan(OpeningProbe o, double half)
        {
            // Without a shared _measure, a throwaway scope is used, so hosts are read again on
            // each call and the reasons are not reported.
            MeasureScope scope = _measure ?? new MeasureScope();
            MeasureHost reading = null;
            try
            {
                // The cut volume is lengthened by 0.5/96 ft at each end and built with zero inset,
                // so host pieces right at the ends of ±half still come out of the intersection.
                var cut = new OpeningProbe { C = o.C, N = o.N, U = o.U, V = o.V,
                    Lo = -half - 0.5 / 96, Hi = half + 0.5 / 96, R = o.R, A = o.A, B = o.B };
                XYZ vmin, vmax;
                Solid volume = BoreSolid(cut, out vmin, out vmax, 0.0);
                if (volume == null)
                {
                    scope.WholeLength.Add(Unmeasured);
                    DiagLog("A sleeve's volume could not be made, so its whole length counts.");
                    return null;
                }
                // A frame whose Z runs along the opening's axis, in which each piece's extent is read:
                XYZ axis = o.N.Normalize();
                // U is made perpendicular to the axis. The inverse frame then maps world points so
                // that their Z is the distance from C along the axis, in the same measure as Lo
                // and Hi.
                XYZ refU = (o.U - axis * o.U.DotProduct(axis)).Normalize();
                Transform frame = Transform.Identity;
                frame.Origin = o.C;
                frame.BasisX = refU;
                frame.BasisY = axis.CrossProduct(refU).Normalize();
                frame.BasisZ = axis;
                Transform toFrame = frame.Inverse;

                double lo = double.MaxValue, hi = double.MinValue;
                double cutLo = double.MaxValue, cutHi = double.MinValue;

                // Cuts the volume with a host's solids and widens the span by each piece's extent along the axis; false when
                // the host has no solid to cut:
                bool Measure(MeasureHost host)
                {
                    // A host whose box misses the volume's box gives no piece but still counts as
                    // measured.
                    if (!Overlap(host.Box.Min, host.Box.Max, vmin, vmax))
                        return true;
                    reading = host;
                    // Each host's body is read once and cached on the host, so later sleeves in
                    // the same scope reuse it.
                    if (!host.Read)
                    {
                        host.Read = true;
                        SleeveService.PartBody part = ReadBody(host.Element);
                        // A mesh-only body is not cut; a linked host's solids are moved into this model:
                        if (part != null && part.MeshMin == null)
                            host.Solids = host.Link == null ? part.Solids
                                : part.Solids.Select(s => SolidUtils.CreateTransformed(s, host.Link)).ToList();
                    }
                    if (host.Solids == null || host.Solids.Count == 0)
                    {
                        DiagLog("A sleeve's whole length counts: element " + host.Element.Id.Value + " in " + host.Element.Document.Title + " has no solid to cut.");
                        return false;
                    }
                    foreach (Solid hs in host.Solids)
                    {
                        Solid part = BooleanOperationsUtils.ExecuteBooleanOperation(hs, volume, BooleanOperationsType.Intersect);
                        if (part == null || part.Faces.IsEmpty || part.Volume <= 0)
                            continue;
                        // The piece is moved into the axis frame, and its box corners are mapped
                        // through the box's own transform to get the piece's extent plo to phi
                        // along the axis.
                        BoundingBoxXYZ pb = SolidUtils.CreateTransformed(part, toFrame).GetBoundingBox();
                        Transform pt = pb.Transform ?? Transform.Identity;
                        // The extent along the axis of the piece's box corners:
                        double plo = double.MaxValue, phi = double.MinValue;
                        foreach (double px in new[] { pb.Min.X, pb.Max.X })
                            foreach (double py in new[] { pb.Min.Y, pb.Max.Y })
                                foreach (double pz in new[] { pb.Min.Z, pb.Max.Z })
                                {
                                    double d = pt.OfPoint(new XYZ(px, py, pz)).Z;
                                    plo = Math.Min(plo, d);
                                    phi = Math.Max(phi, d);
                                }
                        // Pieces lying wholly outside ±half are ignored. Pieces of cutting
                        // elements go to cutLo and cutHi, kept apart from the host span.
                        if (phi <= -half || plo >= half) continue;
                        if (host.Cuts) { cutLo = Math.Min(cutLo, plo); cutHi = Math.Max(cutHi, phi); }
                        else { lo = Math.Min(lo, plo); hi = Math.Max(hi, phi); }
                    }
                    return true;
                }

                // The hosts first, then what cuts them; no host piece means no span:
                if (!scope.HostsRead)
                {
                    // Hosts are gathered once per scope. A null list records its reason, and every
                    // sleeve measured in that scope then counts at its whole length.
                    scope.Hosts = MeasureHosts(out scope.HostsWhy);
                    scope.HostsRead = true;
                }
                if (scope.Hosts == null)
                {
                    scope.WholeLength.Add(scope.HostsWhy);
                    return null;
                }
                // Non-cutting hosts come first. When none gives a piece, lo stays above hi and the
                // result is null with no reason recorded, which means no host was found.
                foreach (MeasureHost h in scope.Hosts)
                    if (!h.Cuts && !Measure(h))
                    {
                        scope.WholeLength.Add(UnmeasuredBy(reading));
                        return null;
                    }
                if (lo > hi)
                    return null;
                // Cutters can only widen a span that hosts have already started. Example: a wall
                // piece at -0.3 to 0.3 and a cutter piece at -0.5 to 0.1, with half 1, give (-0.5,
                // 0.3).
                foreach (MeasureHost h in scope.Hosts)
                    if (h.Cuts && !Measure(h))
                    {
                        scope.WholeLength.Add(UnmeasuredBy(reading));
                        return null;
                    }
                lo = Math.Min(lo, cutLo);
                hi = Math.Max(hi, cutHi);
                // The clamp is needed because pieces can reach past ±half through the lengthened
                // cut volume.
                return (Math.Max(lo, -half), Math.Min(hi, half));
            }
            catch (Exception ex)
            {
                // reading holds the host last being measured, so the reason tells whether a cutter
                // or a host could not be read.
                scope.WholeLength.Add(UnmeasuredBy(reading));
                DiagLog("A sleeve's host depth could not be measured, so its whole length counts: " + ex.Message);
                return null;
            }
        }

        /// <summary>The elements that cut <paramref name="e"/> through a geometry join or a solid-solid cut. A joined element
        /// that cannot be read counts too. Returns false when the cutters could not be read.</summary>
        private static bool CuttersOf(Document doc, Element e, out List<ElementId> by)
        {
            by = new List<ElementId>();
            try
            {
                // A joined element counts as a cutter when it cuts e in the join or cannot be
                // fetched. Solid-solid cutters are added only for family instances, generic forms
                // and geometry combinations.
                foreach (ElementId id in JoinGeometryUtils.GetJoinedElements(doc, e))
                {
                    Element joined = doc.GetElement(id);
                    if (joined == null || JoinGeometryUtils.IsCuttingElementInJoin(doc, joined, e))
                        by.Add(id);
                }
                if (e is FamilyInstance || e is GenericForm || e is GeomCombination)
                    by.AddRange(SolidSolidCutUtils.GetCuttingSolids(e));
                return true;
            }
            catch (Exception ex)
            {
                // On failure, by keeps whatever was collected before the exception.
                DiagLog("What cuts element " + e.Id.Value + " in " + doc.Title + " could not be read: " + ex.Message);
                return false;
            }
        }

        /// <summary>Why a span could not be measured: because of a cutting element, or because of the host itself.</summary>
        private static string UnmeasuredBy(SleeveService.MeasureHost host)
        {
            // A null host, meaning the failure came before any host was read, is reported as
            // Unmeasured.
            return host != null && host.Cuts ? CutterUnmeasured : Unmeasured;
        }

        /// <summary>The world box around a box's corners, mapped through its own transform and then a link's.</summary>
        private static BoundingBoxXYZ WorldBounds(BoundingBoxXYZ bb, Transform link)
        {
            // All eight corners go through the box's transform and then the link's, and the
            // axis-aligned box around them is returned.
            Transform t = bb.Transform ?? Transform.Identity;
            double lx = double.MaxValue, ly = double.MaxValue, lz = double.MaxValue;
            double hx = double.MinValue, hy = double.MinValue, hz = double.MinValue;
            foreach (double x in new[] { bb.Min.X, bb.Max.X })
                foreach (double y in new[] { bb.Min.Y, bb.Max.Y })
                    foreach (double z in new[] { bb.Min.Z, bb.Max.Z })
                    {
                        XYZ p = t.OfPoint(new XYZ(x, y, z));
                        if (link != null) p = link.OfPoint(p);
                        lx = Math.Min(lx, p.X); ly = Math.Min(ly, p.Y); lz = Math.Min(lz, p.Z);
                        hx = Math.Max(hx, p.X); hy = Math.Max(hy, p.Y); hz = Math.Max(hz, p.Z);
                    }
            return new BoundingBoxXYZ { Min = new XYZ(lx, ly, lz), Max = new XYZ(hx, hy, hz) };
        }

        /// <summary>Whether a part, or its insulation or lining, crosses the probe's bore. Through when a solid piece is left
        /// where they meet; NotThrough when everything could be read and nothing crosses; Unknown otherwise.</summary>
        private Crossing RunsThrough(OpeningProbe o, Element part)
        {
            // A missing probe or part cannot be judged, so the answer is Unknown.
            if (o == null || part == null)
                return Crossing.Unknown;
            Solid bore = BoreSolid(o, out XYZ min, out XYZ max);
            if (bore == null)
                return Crossing.Unknown;
            var cands = new List<Element> { part };
            bool unknown = false;
            ICollection<ElementId> insul = null;
            // An ArgumentException is taken as the part having no insulation or lining. Any other
            // failure marks the result unknown, but the part itself is still checked.
            try { insul = InsulationLiningBase.GetInsulationIds(_doc, part.Id); }
            catch (Autodesk.Revit.Exceptions.ArgumentException) { }
            catch { unknown = true; }
            if (insul != null)
                foreach (ElementId i in insul)
                {
                    Element il = null;
                    try { il = _doc.GetElement(i); } catch { }
                    if (il != null) cands.Add(il);
                    else unknown = true;
                }
            foreach (Element c in cands)
            {
                BoundingBoxXYZ bb = null;
                try { bb = c.get_BoundingBox(null); } catch { }
                if (bb == null) { unknown = true; continue; }
                // A candidate whose box misses the bore's box is skipped without marking the
                // result unknown.
                if (!Overlap(bb.Min, bb.Max, min, max)) continue;
                SleeveService.PartBody body = BodyOf(c);
                if (body == null || (body.Solids.Count == 0 && body.MeshMin == null)) { unknown = true; continue; }
                foreach (Solid s in body.Solids)
                {
                    try
                    {
                        Solid i = BooleanOperationsUtils.ExecuteBooleanOperation(s, bore, BooleanOperationsType.Intersect);
                        // The first intersection of more than 1e-6 cubic ft returns Through at
                        // once, even when other candidates could not be read.
                        if (i != null && i.Volume > 1e-6) return Crossing.Through;
                    }
                    catch { unknown = true; }
                }
                // A mesh overlapping the bore, or a body read only in part, cannot be shown clear,
                // so the result falls back to Unknown.
                if (body.MeshMin != null && Overlap(body.MeshMin, body.MeshMax, min, max)) unknown = true;
                if (body.Partial) unknown = true;
            }
            return unknown ? Crossing.Unknown : Crossing.NotThrough;
        }

        /// <summary>Whether two axis-aligned boxes overlap.</summary>
        private static bool Overlap(XYZ aMin, XYZ aMax, XYZ bMin, XYZ bMax)
        {
            // The comparisons are inclusive, so boxes that only touch count as overlapping.
            return aMax.X >= bMin.X && aMin.X <= bMax.X && aMax.Y >= bMin.Y && aMin.Y <= bMax.Y && aMax.Z >= bMin.Z && aMin.Z <= bMax.Z;
        }

        /// <summary>A solid along the probe's axis, inset by <paramref name="inset"/> at its ends and sides. It is round when R
        /// is set, or else a rectangle of A by B half-sizes. When the probe has Bounds, it is instead that box shrunk by the
        /// tolerance. <paramref name="min"/> and <paramref name="max"/> get the solid's box. Returns null when the solid is
        /// too small or cannot be made.</summary>
        private static Solid BoreSolid(OpeningProbe o, out XYZ min, out XYZ max, double inset = FootingTolerance)
        {
            min = max = null;
            try
            {
                // The Bounds path shrinks the box by FootingTolerance on each side and extrudes it
                // upward along Z. The inset parameter does not apply to it, and each side must
                // stay at least FootingTolerance long.
                if (o.Bounds != null)
                {
                    XYZ ormin = o.Bounds.Min + new XYZ(FootingTolerance, FootingTolerance, FootingTolerance);
                    XYZ ormax = o.Bounds.Max - new XYZ(FootingTolerance, FootingTolerance, FootingTolerance);
                    if (ormax.X - ormin.X < FootingTolerance || ormax.Y - ormin.Y < FootingTolerance || ormax.Z - ormin.Z < FootingTolerance)
                        return null;
                    var oloop = new CurveLoop();
                    XYZ[] orect = new[] { ormin, new XYZ(ormax.X, ormin.Y, ormin.Z), new XYZ(ormax.X, ormax.Y, ormin.Z), new XYZ(ormin.X, ormax.Y, ormin.Z) };
                    for (int oi = 0; oi < 4; oi++) oloop.Append(Line.CreateBound(orect[oi], orect[(oi + 1) % 4]));
                    Solid obodies = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { oloop }, XYZ.BasisZ, ormax.Z - ormin.Z);
                    min = ormin;
                    max = ormax;
                    return obodies;
                }
                XYZ axis = o.N.Normalize();
                XYZ u = (o.U - axis * o.U.DotProduct(axis)).Normalize();
                XYZ v = axis.CrossProduct(u).Normalize();
                // Example: Lo -1, Hi 1 and inset t give a length of 2 - 2t, starting at C + axis *
                // (-1 + t).
                double len = o.Hi - o.Lo - 2 * inset;
                if (len < FootingTolerance) return null;
                XYZ start = o.C + axis * (o.Lo + inset);
                var loop = new CurveLoop();
                double rx, ry;
                if (o.R > 0)
                {
                    // The radius or half-sizes shrink by the inset. Any of them below
                    // FootingTolerance gives null rather than a sliver solid.
                    rx = ry = o.R - inset;
                    if (rx < FootingTolerance) return null;
                    // Two half arcs in the plane of u and v close the circular profile.
                    loop.Append(Arc.Create(start, rx, 0, Math.PI, u, v));
                    loop.Append(Arc.Create(start, rx, Math.PI, Math.PI * 2, u, v));
                }
                else
                {
                    rx = o.A - inset;
                    ry = o.B - inset;
                    if (rx < FootingTolerance || ry < FootingTolerance) return null;
                    XYZ[] r = new[] { start - u * rx - v * ry, start + u * rx - v * ry, start + u * rx + v * ry, start - u * rx + v * ry };
                    for (int i = 0; i < 4; i++)
                        loop.Append(Line.CreateBound(r[i], r[(i + 1) % 4]));
                }
                Solid body = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, axis, len);
                // The box around the corners of both end profiles:
                double lx = double.MaxValue, ly = double.MaxValue, lz = double.MaxValue;
                double hx = double.MinValue, hy = double.MinValue, hz = double.MinValue;
                // The box spans the profile's bounding rectangle at both ends, which for a round
                // bore is the square around the circle.
                foreach (XYZ e in new[] { start, start + axis * len })
                    foreach (double dx in new[] { -rx, rx })
                        foreach (double dy in new[] { -ry, ry })
                        {
                            XYZ p = e + u * dx + v * dy;
                            lx = Math.Min(lx, p.X); ly = Math.Min(ly, p.Y); lz = Math.Min(lz, p.Z);
                            hx = Math.Max(hx, p.X); hy = Math.Max(hy, p.Y); hz = Math.Max(hz, p.Z);
                        }
                min = new XYZ(lx, ly, lz);
                max = new XYZ(hx, hy, hz);
                return body;
            }
            catch { return null; }
        }
    }
}
