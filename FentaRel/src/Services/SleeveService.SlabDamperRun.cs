/*
 * Judges each upright damper in a slab penetration run and either counts it as already served,
 * logs why it is held, or places a new floor sleeve in its slab. Handle makes the decision in a
 * fixed order: the damper's level and slab, then its own sleeves, gang boxes, other parts'
 * sleeves, and finally placement. Each outcome bumps a counter, and Summary and Notes read those
 * counters. Finish logs the summary and returns the notes. Sleeves placed here are added to
 * _placed, Pts and _footprints so later dampers in the same run see them. SettledBoxOf regenerates
 * the document only when a sleeve placed since the last regeneration has no bounding box yet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.Exceptions;
using Newtonsoft.Json;

namespace FentaRel.Services
{
    public partial class SleeveService
    {
        private sealed partial class SlabDamperRun
        {
            /// <summary>
            /// Builds one user-facing line for each nonzero counter, in a fixed order, worded
            /// singular for a count of 1 and plural otherwise; when every counter is zero the list
            /// comes back empty.
            /// </summary>
            public List<string> Notes()
            {
                List<string> notes = new List<string>();
                if (_noSleeve > 0)
                {
                    notes.Add(_noSleeve + (_noSleeve == 1 ? " damper got" : " dampers got") + " no sleeve: see the sleeve log");
                }
                if (_heldByOther > 0)
                {
                    notes.Add(_heldByOther == 1
                        ? "1 damper sits in another part's sleeve that does not fit it: run Replace over the damper and that part"
                        : _heldByOther + " dampers sit in other parts' sleeves that do not fit them: run Replace over each damper and that part");
                }
                if (_heldNoPart > 0)
                {
                    // The single-damper wording reads _heldNoPartIds[0], which relies on Handle
                    // adding an id to that list each time it bumps _heldNoPart.
                    notes.Add(_heldNoPart == 1
                        ? "1 damper sits in sleeve " + _heldNoPartIds[0].Value + ", whose part is gone and which does not fit it: select the damper and run Place on Selection on the Slab Penetrations card with Replace existing checked"
                        : _heldNoPart + " dampers sit in sleeves whose parts are gone and which do not fit them (sleeves " + IdList(_heldNoPartIds) + "): select those dampers and run Place on Selection on the Slab Penetrations card with Replace existing checked");
                }
                if (_heldStuck > 0)
                {
                    notes.Add(_heldStuck == 1
                        ? "1 damper sits in a sleeve that does not fit it and that Replace cannot clear: see the sleeve log"
                        : _heldStuck + " dampers sit in sleeves that do not fit them and that Replace cannot clear: see the sleeve log");
                }
                if (_overlap > 0)
                {
                    notes.Add(_overlap + (_overlap == 1 ? " floor sleeve overlaps" : " floor sleeves overlap") + " a damper's sleeve: see the sleeve log");
                }
                if (_olderWall > 0)
                {
                    notes.Add(_olderWall == 1
                        ? "1 older wall sleeve on a damper left to Slab Penetrations: run Replace on the wall card to clear it"
                        : _olderWall + " older wall sleeves on dampers left to Slab Penetrations: run Replace on the wall card to clear them");
                }
                if (_olderAbove > 0)
                {
                    notes.Add(_olderAbove == 1
                        ? "1 damper's floor sleeve stops above its slab: run Replace to rebuild it in the slab"
                        : _olderAbove + " dampers' floor sleeves stop above their slabs: run Replace to rebuild them in the slabs");
                }
                if (_olderAboveKept > 0)
                {
                    notes.Add(_olderAboveKept == 1
                        ? "1 damper's floor sleeve stops above its slab and another part passes through it: run Replace over the damper and that part"
                        : _olderAboveKept + " dampers' floor sleeves stop above their slabs and other parts pass through them: run Replace over each damper and that part");
                }
                if (_olderAboveHeld > 0)
                {
                    notes.Add(_olderAboveHeld == 1
                        ? "1 damper's floor sleeve stops above its slab and Replace kept it: see the sleeve log"
                        : _olderAboveHeld + " dampers' floor sleeves stop above their slabs and Replace kept them: see the sleeve log");
                }
                if (_ownMisfit > 0)
                {
                    notes.Add(_ownMisfit == 1
                        ? "1 damper's own floor sleeve does not fit it: run Replace to rebuild it"
                        : _ownMisfit + " dampers' own floor sleeves do not fit them: run Replace to rebuild them");
                }
                if (_ownMisfitKept > 0)
                {
                    notes.Add(_ownMisfitKept == 1
                        ? "1 damper's own floor sleeve does not fit it and another part passes through it: run Replace over the damper and that part"
                        : _ownMisfitKept + " dampers' own floor sleeves do not fit them and other parts pass through them: run Replace over each damper and that part");
                }
                if (_ownMisfitHeld > 0)
                {
                    notes.Add(_ownMisfitHeld == 1
                        ? "1 damper's own floor sleeve does not fit it and Replace kept it: see the sleeve log"
                        : _ownMisfitHeld + " dampers' own floor sleeves do not fit them and Replace kept them: see the sleeve log");
                }
                if (_keptElsewhere > 0)
                {
                    notes.Add(_keptElsewhere == 1
                        ? "1 damper keeps a floor sleeve that stands in another slab: check it"
                        : _keptElsewhere + " dampers keep floor sleeves that stand in other slabs: check them");
                }
                if (_toVerify > 0)
                {
                    // _toVerify counts placed sleeves that LogDamperSizeVerify flagged, and
                    // DamperVerifyNote supplies the wording for that count.
                    notes.Add(DamperVerifyNote(_toVerify));
                }
                return notes;
            }

            /// <summary>
            /// Writes the summary line only when the run has upright dampers, but returns Notes
            /// either way.
            /// </summary>
            public List<string> Finish()
            {
                if (Dampers.Count > 0)
                {
                    DiagLog("PlaceSlab dampers DONE: " + Summary());
                }
                return Notes();
            }

            /// <summary>
            /// upright is the number of dampers in the run, served counts dampers already covered
            /// by a sleeve, and placed counts new sleeves made in this run.
            /// </summary>
            public string Summary()
            {
                return $"upright={Dampers.Count} served={_served} placed={_made} noSleeve={_noSleeve} heldByOther={_heldByOther} "
                    + $"ownMisfit={_ownMisfit} ownMisfitKept={_ownMisfitKept} ownMisfitHeld={_ownMisfitHeld} olderAbove={_olderAbove} "
                    + $"olderAboveKept={_olderAboveKept} olderAboveHeld={_olderAboveHeld} olderWall={_olderWall} overlap={_overlap} "
                    + $"heldNoPart={_heldNoPart} heldStuck={_heldStuck} keptElsewhere={_keptElsewhere}";
            }

            /// <summary>
            /// Keeps one damper's failure from ending the run by turning any exception into a
            /// noSleeve count and a log line.
            /// </summary>
            private void HandleSafely(Element d, bool deferred)
            {
                try
                {
                    Handle(d, deferred);
                }
                catch (RegenerationFailedException)
                {
                    // A failed regeneration is passed up unchanged rather than counted against
                    // this one damper.
                    throw;
                }
                catch (Exception ex)
                {
                    _noSleeve++;
                    // d?.Id keeps the log line from throwing again when the damper itself is null.
                    DiagLog($"DAMPER NO SLEEVE: mep={d?.Id} it could not be judged ({ex.Message})");
                }
            }

            /// <summary>
            /// Each exit from this method bumps at most one outcome counter, except placement,
            /// which can also bump _toVerify and _overlap. An out-of-band damper and a deferred one
            /// return without touching any counter.
            /// </summary>
            private void Handle(Element d, bool deferred)
            {
                DamperSlabRead read = SlabFor(d);
                // Dampers outside this run's level band are left alone. The log line is written
                // only on the first pass, so a deferred retry does not repeat it.
                if (!read.InRun)
                {
                    if (!deferred)
                    {
                        DiagLog($"DAMPER OTHER LEVEL: mep={d.Id} "
                            + (read.Slab != null
                                ? $"stands in floor {FloorRef(read.Slab)}, topped at {Math.Max(read.Slab.TopZ, read.Slab.BottomZ):0.###} ft, outside this run's level band"
                                : "stands in no slab, its centre outside this run's level band")
                            + ": this run leaves it");
                    }
                    return;
                }
                // The damper is in the band but no slab was found under it; NoSlab decides whether
                // a nearby own sleeve still covers it.
                if (read.Slab == null)
                {
                    NoSlab(d, read);
                    return;
                }

                string uid = d.UniqueId;
                // Checked only on the first pass, so a deferred damper's older wall sleeves are
                // counted once. Each matching wall sleeve adds one, and the damper still goes on
                // to get its floor sleeve.
                if (!deferred)
                {
                    foreach (SleevePt pt in Pts)
                    {
                        if (pt.Wall && string.Equals(pt.ParentUid, uid, StringComparison.Ordinal))
                        {
                            _olderWall++;
                            DiagLog($"OLDER DAMPER WALL SLEEVE: sleeve {pt.Id} of damper {d.Id} is an older build's wall sleeve or frame; "
                                + "Slab Penetrations gives the damper its floor sleeve and deletes nothing in a wall: run Replace on the wall card to clear it");
                        }
                    }
                }

                XYZ centre = read.Point;
                // DamperNeed gives the opening size in feet and the frame centre. When it has no
                // frame centre, the duct's read point is used instead.
                _s.DamperNeed(d, read, out double width, out double height, out XYZ frameCentre);
                frameCentre = frameCentre ?? centre;
                // Feet are turned to inches for the log: a width of 1.5 and a height of 1 read as
                // "18 x 12 in".
                string opening = $"{width * 12d:0.##} x {height * 12d:0.##} in";

                // On the first pass, a damper whose opening lies inside the slab sleeve of another
                // run element is queued in _deferred without any counter, so that part's sleeve is
                // placed first. The deferred pass skips this check.
                if (!deferred)
                {
                    Element around = PartAround(d, read, frameCentre, width, height);
                    if (around is not null)
                    {
                        _deferred.Add(d);
                        DiagLog($"DAMPER AFTER PART: mep={d.Id} part {around.Id} round it in floor {FloorRef(read.Slab)} is placed first");
                        return;
                    }
                }

                // zTolerance stands in for a bounding box: a sleeve with no box counts as being in
                // the slab when its point's Z is within this distance of the damper's centre.
                double zTolerance = _s.SlabDedupeZToleranceFt();
                bool ownMustFit = _s.OwnMustFit;
                SleevePt? misfit = null;
                SleevePt? floating = null;
                SleevePt? inWindow = null;
                SleevePt? otherSlab = null;
                // Scans only the damper's own single floor sleeves; gang boxes, wall sleeves and
                // entries with no point or id are skipped. A sleeve that crosses the slab and fits
                // serves the damper at once. Otherwise only the first sleeve of each kind is kept:
                // misfit, in-window, floating, or other-slab.
                foreach (SleevePt sp in AllPoints())
                {
                    if (sp.Members != null || sp.Wall || sp.Pt is null || sp.Id == null || !string.Equals(sp.ParentUid, uid, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    // A sleeve is skipped only when it is more than 0.5 from both the duct centre
                    // and the frame centre. A sleeve 0.3 from the frame but 0.7 from the duct is
                    // still checked.
                    if (Plan(sp.Pt, centre) > 0.5 && Plan(sp.Pt, frameCentre) > 0.5)
                    {
                        continue;
                    }
                    Element sleeve = SleeveOf(sp);
                    BoundingBoxXYZ box = BoxOf(sp);
                    // With a live box the slab read decides whether the sleeve crosses the slab.
                    // Without a box the Z tolerance decides.
                    if (box is not null ? read.Crosses(sleeve, box) : Math.Abs(sp.Pt.Z - centre.Z) <= zTolerance)
                    {
                        if (Fits(sp, d, frameCentre, width, height))
                        {
                            _served++;
                            return;
                        }
                        if (!misfit.HasValue)
                        {
                            misfit = sp;
                        }
                    }
                    else if (box is not null)
                    {
                        // A sleeve whose bottom sits in the slab window is recorded only when the
                        // damper's own sleeve need not fit. Because of this, inWindow is always
                        // null under OwnMustFit.
                        if (InSlabWindow(read.Slab, box.Min.Z))
                        {
                            if (!ownMustFit && !inWindow.HasValue)
                            {
                                inWindow = sp;
                            }
                        }
                        else if (read.FloatsAt(sp.Pt, box) && !read.InAnySlab(sleeve, box))
                        {
                            if (!floating.HasValue)
                            {
                                floating = sp;
                            }
                        }
                        else if (!otherSlab.HasValue && read.FloatsAt(sp.Pt, box))
                        {
                            otherSlab = sp;
                        }
                    }
                }

                // Used only when no misfit crossed the slab. It prefers the in-window sleeve, then
                // other-slab, and is always null when OwnMustFit is set.
                SleevePt? standsElsewhere = misfit.HasValue ? null : inWindow ?? (ownMustFit ? null : otherSlab);
                if (standsElsewhere.HasValue)
                {
                    _keptElsewhere++;
                    Element sleeve = SleeveOf(standsElsewhere.Value);
                    BoundingBoxXYZ box = BoxOf(standsElsewhere.Value);
                    FloorEntry standsIn = null;
                    if (sleeve is not null && box is not null)
                    {
                        // SlabAt names the floor for the log. A null result selects the "slab this
                        // run does not read" wording.
                        read.SlabAt(sleeve, box, out standsIn);
                    }
                    DiagLog($"DAMPER KEEPS SLEEVE: mep={d.Id} its own sleeve {standsElsewhere.Value.Id} stands in "
                        + (standsIn != null ? "floor " + FloorRef(standsIn) : "a slab this run does not read")
                        + ", not in its slab, floor " + FloorRef(read.Slab)
                        + ": it stays and this run places no second sleeve; check it");
                    return;
                }

                // A misfit in the slab outranks a sleeve floating above it.
                SleevePt? own = misfit ?? floating;
                // read.Kept maps a sleeve id to a verdict: Item1 is a code compared with 1, and
                // Item2 is a reason that is appended to the log.
                if (!ownMustFit && own.HasValue && read.Kept.TryGetValue(own.Value.Id, out var verdict))
                {
                    string message = misfit.HasValue
                        ? $"DAMPER SLEEVE DOES NOT FIT: mep={d.Id} its own sleeve {own.Value.Id} in floor {FloorRef(read.Slab)} does not hold its {opening} opening"
                        : $"DAMPER SLEEVE ABOVE SLAB: mep={d.Id} its own sleeve {own.Value.Id} stops above floor {FloorRef(read.Slab)}";
                    // Code 1 with a keeper that Runnable accepts means another part holds the
                    // sleeve, so the user can rerun Replace over both. A missing keeper gives
                    // Runnable null, which sends the damper to the held branch.
                    if (verdict.Item1 == 1 && Runnable(read.Keepers.TryGetValue(own.Value.Id, out ElementId keeper) ? keeper : null))
                    {
                        if (misfit.HasValue)
                        {
                            _ownMisfitKept++;
                        }
                        else
                        {
                            _olderAboveKept++;
                        }
                        DiagLog(message + ", and Replace kept it since another part passes through it: run Replace over the damper and that part");
                        return;
                    }
                    if (misfit.HasValue)
                    {
                        _ownMisfitHeld++;
                    }
                    else
                    {
                        _olderAboveHeld++;
                    }
                    DiagLog(message + ", and Replace kept it: " + verdict.Item2);
                    return;
                }
                // When OwnMustFit is set none of these branches runs, so a damper whose own sleeve
                // misfits or floats goes on to the gang, served and placement steps below.
                if (!ownMustFit && misfit.HasValue)
                {
                    _ownMisfit++;
                    DiagLog($"DAMPER SLEEVE DOES NOT FIT: mep={d.Id} its own sleeve {misfit.Value.Id} in floor {FloorRef(read.Slab)} "
                        + $"does not hold its {opening} opening: run Replace to rebuild it");
                    return;
                }
                if (!ownMustFit && !misfit.HasValue && floating.HasValue)
                {
                    _olderAbove++;
                    DiagLog($"DAMPER SLEEVE ABOVE SLAB: mep={d.Id} its own sleeve {floating.Value.Id} stops above floor {FloorRef(read.Slab)}: "
                        + "run Replace to rebuild it in the slab");
                    return;
                }

                // Looks for a gang box that lists this damper among its members and whose frame
                // GangBoxHolds says covers the damper.
                foreach (SleevePt gang in _existing)
                {
                    if (gang.Members != null && gang.Members.Contains(uid) && _s.GangBoxHolds(gang.Frame, d, centre, zTolerance))
                    {
                        _served++;
                        DiagLog($"DAMPER SERVED: mep={d.Id} gang box {gang.Id} in floor {FloorRef(read.Slab)} holds its {opening} opening");
                        return;
                    }
                }

                // Looks for another part's sleeve within 10 in plan that serves this slab and
                // holds the damper's opening. A null HoldsRect result counts as not holding here,
                // unlike in Fits.
                foreach (SleevePt sp in AllPoints())
                {
                    if (sp.Wall || sp.Id == null || sp.Pt is null || Own(sp, uid) || Plan(sp.Pt, centre) > 10d)
                    {
                        continue;
                    }
                    // SettledBoxOf can regenerate the document so that a sleeve placed earlier in
                    // this run has a box to test.
                    BoundingBoxXYZ box = SettledBoxOf(sp);
                    bool servesSlab = box is not null
                        ? SleeveServesSlab(_s._doc, _floors, read.Slab, SleeveOf(sp), box)
                        : Math.Abs(sp.Pt.Z - centre.Z) <= zTolerance;
                    if (servesSlab && _s.HoldsRect(SleeveOf(sp), frameCentre, width, height, 0.005208333333333333).GetValueOrDefault())
                    {
                        _served++;
                        DiagLog($"DAMPER SERVED: mep={d.Id} sleeve {sp.Id} of part {PartOf(sp)} in floor {FloorRef(read.Slab)} holds its {opening} opening");
                        return;
                    }
                }

                // No sleeve serves the damper, so the first other sleeve at its opening that
                // crosses the slab and was not placed in this run blocks placement. Its case
                // decides which counter is bumped, and nothing is placed.
                foreach (SleevePt sp in AllPoints())
                {
                    if (sp.Wall || sp.Id == null || sp.Pt is null || Own(sp, uid) || !read.AtOpening(sp.Pt) || _placed.Contains(sp.Id))
                    {
                        continue;
                    }
                    Element sleeve = SleeveOf(sp);
                    BoundingBoxXYZ box = BoxOf(sp);
                    if (!(box is not null ? read.Crosses(sleeve, box) : Math.Abs(sp.Pt.Z - centre.Z) <= zTolerance))
                    {
                        continue;
                    }
                    string part = PartOf(sp);
                    // Without a box, holds stays false, so the message says the sleeve does not
                    // hold the opening.
                    bool holds = box is not null && _s.HoldsRect(sleeve, frameCentre, width, height, 0.005208333333333333).GetValueOrDefault();
                    string held = $"DAMPER HELD: mep={d.Id} sits in sleeve {sp.Id} in floor {FloorRef(read.Slab)}, placed for part {part}, "
                        + (holds ? "which does not reach through its slab" : "which does not hold its " + opening + " opening");
                    // Not kept: Unclearable decides. Kept with a code below 2: not stuck, unless
                    // the code is 1 and the keeper is not runnable. Code 2 or more: stuck, with
                    // the verdict's reason.
                    bool kept = read.Kept.TryGetValue(sp.Id, out var keptVerdict);
                    string stuck;
                    if (!kept)
                    {
                        stuck = Unclearable(sp);
                    }
                    else if (keptVerdict.Item1 < 2
                        && (keptVerdict.Item1 != 1 || Runnable(read.Keepers.TryGetValue(sp.Id, out ElementId heldKeeper) ? heldKeeper : null)))
                    {
                        stuck = null;
                    }
                    else
                    {
                        stuck = keptVerdict.Item2;
                    }
                    if (stuck != null)
                    {
                        _heldStuck++;
                        DiagLog(held + ", and Replace cannot clear it: " + stuck);
                        return;
                    }
                    // PartOf returns "none" when the sleeve's parent id is empty or no longer
                    // resolves.
                    if (!kept && part == "none")
                    {
                        _heldNoPart++;
                        _heldNoPartIds.Add(sp.Id);
                        DiagLog(held + ", and its part is gone: select the damper and run Place on Selection on the Slab Penetrations card with Replace existing checked");
                        return;
                    }
                    _heldByOther++;
                    DiagLog(held + (kept ? ", and Replace kept it since " + keptVerdict.Item2 : "") + ": run Replace over the damper and that part");
                    return;
                }

                // In family mode a missing symbol ends here. Otherwise a null symbol is passed on
                // to PlaceFloorSleeve.
                FamilySymbol symbol = _pick?.Invoke(d, false);
                if (!_useDs && symbol is null)
                {
                    _noSleeve++;
                    DiagLog($"DAMPER NO SLEEVE: mep={d.Id} family mode and no square sleeve family loaded");
                    return;
                }
                Element made = _s.PlaceFloorSleeve(symbol, read.Slab, d, frameCentre, _s.GetDiameter(d), null);
                if (made is null)
                {
                    _noSleeve++;
                    DiagLog($"DAMPER NO SLEEVE: mep={d.Id} its sleeve could not be placed in floor {FloorRef(read.Slab)}");
                    return;
                }
                // Registering the sleeve in _placed, Pts and _footprints lets later dampers in
                // this run find it before the document regenerates.
                _placed.Add(made.Id);
                _made++;
                _s.RecordGangPen(_floorPens, made, d, XYZ.BasisZ, null, null);
                bool split = string.Equals(symbol?.FamilyName, SplitSleeveFamilyRoundFloor, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(symbol?.FamilyName, SplitSleeveFamilySquareFloor, StringComparison.OrdinalIgnoreCase);
                // Split sleeve families are marked at the slab top; every other family is marked
                // at the frame centre.
                XYZ marker = split ? new XYZ(frameCentre.X, frameCentre.Y, read.Slab.TopZ) : frameCentre;
                Pts.Add(new SleevePt { Pt = marker, ParentUid = uid, Floor = true, Id = made.Id });
                // The plan rectangle is centred on the frame, with width along X and height along
                // Y. A centre at (10, 20) with width 1.5 and height 1 gives X 9.25 to 10.75 and Y
                // 19.5 to 20.5.
                double x0 = frameCentre.X - width / 2d;
                double y0 = frameCentre.Y - height / 2d;
                double x1 = frameCentre.X + width / 2d;
                double y1 = frameCentre.Y + height / 2d;
                // The Z range takes the min and max of the slab's top and bottom, so it holds
                // whichever way round they are stored.
                _footprints[made.Id] = new[]
                {
                    x0, y0, x1, y1,
                    Math.Min(read.Slab.TopZ, read.Slab.BottomZ),
                    Math.Max(read.Slab.TopZ, read.Slab.BottomZ)
                };
                // The offset from the duct axis is logged, in inches, only above a small
                // threshold.
                double offAxis = Plan(frameCentre, centre);
                DiagLog($"DAMPER PLACED: mep={d.Id} sleeve {made.Id} in floor {FloorRef(read.Slab)} for its {opening} opening"
                    + (offAxis > 0.0006510416666666666 ? $", centred on its frame {offAxis * 12d:0.##} in off its duct axis" : ""));
                if (LogDamperSizeVerify(d, true))
                {
                    _toVerify++;
                }
                // Stops at the first overlapping sleeve, so each placed sleeve adds at most one to
                // _overlap. The new sleeve stays in place.
                foreach (SleevePt other in AllPoints())
                {
                    if (other.Wall || other.Id == null || other.Id == made.Id)
                    {
                        continue;
                    }
                    double[] footprint = FootprintOf(other);
                    if (footprint != null && CrossesSlab(read.Slab, footprint[4], footprint[5]) && Overlaps(footprint, x0, y0, x1, y1))
                    {
                        _overlap++;
                        DiagLog($"FLOOR SLEEVE OVERLAP: sleeve {made.Id} of damper {d.Id} overlaps sleeve {other.Id} of part {PartOf(other)} in floor {FloorRef(read.Slab)}");
                        return;
                    }
                }
            }

            private void NoSlab(Element d, DamperSlabRead r)
            {
                string uid = d.UniqueId;
                // Uses the read centre, or failing that the midpoint of the read box. With
                // neither, no own sleeve can be matched.
                XYZ at = r.Center ?? (r.Box is null ? null : (r.Box.Min + r.Box.Max) * 0.5);
                if (at is not null)
                {
                    foreach (SleevePt sp in AllPoints())
                    {
                        // An own single sleeve within 0.5 in plan and 4 in Z of that point counts
                        // the damper as served.
                        if (sp.Members == null && sp.Pt is not null && string.Equals(sp.ParentUid, uid, StringComparison.Ordinal)
                            && !(Plan(sp.Pt, at) > 0.5) && !(Math.Abs(sp.Pt.Z - at.Z) > 4d))
                        {
                            _served++;
                            DiagLog($"DAMPER KEEPS SLEEVE: mep={d.Id} {r.Why}, so its own sleeve {sp.Id} stays");
                            return;
                        }
                    }
                }
                // A damper with a measured angle along the slab is also recorded in _along when
                // that list exists, before it is counted as having no sleeve.
                if (!double.IsNaN(r.AlongDeg) && _along != null)
                {
                    _along.Add(d.Id);
                    _s.LogAlongSlab(d, r.AlongDeg, null);
                }
                _noSleeve++;
                DiagLog($"DAMPER NO SLEEVE: mep={d.Id} axis tilt {r.TiltDeg:F1}° from vertical: {r.Why}, and no sleeve of its own is at it");
            }

            /// <summary>
            /// Returns the first non-upright run element whose slab sleeve would enclose the
            /// damper's opening, or null. The candidate list is built once from _run and reused for
            /// later dampers; elements whose box cannot be read are left out.
            /// </summary>
            private Element PartAround(Element d, DamperSlabRead r, XYZ p, double w, double h)
            {
                if (_parts == null)
                {
                    _parts = new List<(Element, BoundingBoxXYZ)>();
                    foreach (Element element in _run)
                    {
                        if (element is null || IsUpright(element))
                        {
                            continue;
                        }
                        BoundingBoxXYZ bounds = null;
                        try
                        {
                            bounds = element.get_BoundingBox(null);
                        }
                        catch
                        {
                        }
                        if (bounds is not null)
                        {
                            _parts.Add((element, bounds));
                        }
                    }
                }

                double x0 = p.X - w / 2d;
                double y0 = p.Y - h / 2d;
                double x1 = p.X + w / 2d;
                double y1 = p.Y + h / 2d;
                foreach ((Element part, BoundingBoxXYZ box) in _parts)
                {
                    // Cheap prefilter: the element's box must span the point's Z and contain the
                    // opening rectangle once the box is grown by 2 on each side.
                    if (part.Id == d.Id || p.Z < box.Min.Z || p.Z > box.Max.Z
                        || x0 < box.Min.X - 2d || x1 > box.Max.X + 2d || y0 < box.Min.Y - 2d || y1 > box.Max.Y + 2d)
                    {
                        continue;
                    }
                    bool surrounds;
                    try
                    {
                        XYZ centre = ComputeSlabPenetrationCenter(part, r.Slab);
                        if (centre is null || !_s.RequiredFor(part, new SleeveFrame { Axis = XYZ.BasisZ }, out double diameter, out double width, out double height))
                        {
                            continue;
                        }
                        // A round duct or pipe that is not a fire or smoke damper, under the
                        // round-sleeve setting, surrounds the opening when all four corners lie
                        // within its radius plus a small tolerance of the centre.
                        if (IsRoundMEP(part) && !IsFireSmokeDamper(part) && _s._settings.UseRoundSleeveForRoundDuct)
                        {
                            double reach = diameter / 2d + 0.005208333333333333;
                            surrounds = Plan(new XYZ(x0, y0, 0d), centre) <= reach
                                && Plan(new XYZ(x1, y0, 0d), centre) <= reach
                                && Plan(new XYZ(x0, y1, 0d), centre) <= reach
                                && Plan(new XYZ(x1, y1, 0d), centre) <= reach;
                        }
                        else
                        {
                            // Otherwise the rectangle must sit inside half the required size plus
                            // that tolerance, using the diameter for any non-positive side. Width
                            // 2 with height 0 and diameter 1 gives half sizes of 1 and 0.5, each
                            // plus the tolerance.
                            double halfX = (width > 0d ? width : diameter) / 2d + 0.005208333333333333;
                            double halfY = (height > 0d ? height : diameter) / 2d + 0.005208333333333333;
                            surrounds = x0 >= centre.X - halfX && x1 <= centre.X + halfX && y0 >= centre.Y - halfY && y1 <= centre.Y + halfY;
                        }
                    }
                    catch (RegenerationFailedException)
                    {
                        throw;
                    }
                    catch
                    {
                        // Any other failure while sizing this element just skips it.
                        continue;
                    }
                    if (surrounds)
                    {
                        return part;
                    }
                }
                return null;
            }

            private bool Fits(SleevePt sp, Element d, XYZ p, double w, double h)
            {
                // HoldsRect returns null when the sleeve cannot be measured. That case is logged
                // and counted as fitting, so the damper is treated as served.
                bool? holds = _s.HoldsRect(SleeveOf(sp), p, w, h, 0.005208333333333333);
                if (holds.HasValue)
                {
                    return holds.Value;
                }
                DiagLog($"DAMPER SLEEVE UNREAD: mep={d.Id} its own sleeve {sp.Id} cannot be measured, so it counts as fitting, as release 1.2.213 counted it");
                return true;
            }

            private void Regenerate()
            {
                // Records how many sleeves were placed at this regeneration, so SettledBoxOf does
                // not regenerate again until another sleeve is placed.
                _settled = _placed.Count;
                try
                {
                    _s._doc.Regenerate();
                }
                catch (RegenerationFailedException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // Other failures are logged and swallowed; boxes may then still be missing.
                    DiagLog("PlaceSlab dampers: regenerate failed: " + ex.Message);
                }
            }

            private BoundingBoxXYZ SettledBoxOf(SleevePt sp)
            {
                BoundingBoxXYZ box = BoxOf(sp);
                // Regenerates only when the box is missing, the sleeve was placed in this run, and
                // sleeves have been placed since the last regeneration. With 3 placed and _settled
                // at 3, no regeneration happens until a fourth is placed.
                if (box is not null || sp.Id == null || _placed.Count <= _settled || !_placed.Contains(sp.Id))
                {
                    return box;
                }
                Regenerate();
                return BoxOf(sp);
            }

            private IEnumerable<SleevePt> AllPoints()
            {
                // Sleeves that existed before the run come first, then those recorded in Pts, so
                // earlier sleeves win the first-match loops.
                return _existing.Concat(Pts);
            }

            private static bool Own(SleevePt sp, string uid)
            {
                // A sleeve belongs to the damper when it is the sleeve's parent or a member of the
                // sleeve's gang box.
                return string.Equals(sp.ParentUid, uid, StringComparison.Ordinal) || sp.Members != null && sp.Members.Contains(uid);
            }

            private static double Plan(XYZ a, XYZ b)
            {
                // Horizontal distance only; Z is ignored.
                return Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
            }

            private static bool Overlaps(double[] f, double x0, double y0, double x1, double y1)
            {
                // Footprints are [minX, minY, maxX, maxY, ...]. Overlap is strict and shrunk by
                // FootingTolerance, so edges that touch within that tolerance do not count.
                return f[0] < x1 - FootingTolerance && f[2] > x0 + FootingTolerance
                    && f[1] < y1 - FootingTolerance && f[3] > y0 + FootingTolerance;
            }

            private Element SleeveOf(SleevePt sp)
            {
                if (sp.Id == null)
                {
                    return null;
                }
                try
                {
                    return _s._doc.GetElement(sp.Id);
                }
                catch
                {
                    return null;
                }
            }

            private BoundingBoxXYZ BoxOf(SleevePt sp)
            {
                try
                {
                    return SleeveOf(sp)?.get_BoundingBox(null);
                }
                catch
                {
                    return null;
                }
            }

            /// <summary>
            /// Prefers the live box, with its top taken from SleeveBodyTop. Otherwise it falls back
            /// to the footprint recorded at placement, and returns null for a sleeve with neither.
            /// </summary>
            private double[] FootprintOf(SleevePt sp)
            {
                BoundingBoxXYZ box = BoxOf(sp);
                if (box is not null)
                {
                    return new[] { box.Min.X, box.Min.Y, box.Max.X, box.Max.Y, box.Min.Z, SleeveBodyTop(SleeveOf(sp), box) };
                }
                if (sp.Id == null || !_footprints.TryGetValue(sp.Id, out double[] footprint))
                {
                    return null;
                }
                return footprint;
            }

            /// <summary>
            /// The string returned here goes into log lines, and the "none" value is also tested in
            /// Handle.
            /// </summary>
            private string PartOf(SleevePt sp)
            {
                if (sp.Members != null)
                {
                    return "gang box";
                }
                try
                {
                    Element parent = string.IsNullOrEmpty(sp.ParentUid) ? null : _s._doc.GetElement(sp.ParentUid);
                    if (parent is not null)
                    {
                        return parent.Id.ToString();
                    }
                }
                catch
                {
                }
                return "none";
            }

            private string Unclearable(SleevePt sp)
            {
                // A sleeve that no longer resolves returns null, which Handle treats as clearable.
                Element sleeve = SleeveOf(sp);
                if (sleeve is null)
                {
                    return null;
                }
                // Only sleeves whose comments start with SleeveCommentsTag can be cleared by
                // Replace.
                if (!CommentsOf(sleeve).StartsWith(SleeveCommentsTag, StringComparison.OrdinalIgnoreCase))
                {
                    return "it is not a FentaRel sleeve";
                }
                // Trailing periods are trimmed so the reason reads cleanly inside a longer log
                // sentence.
                return _s.CanEditSleeve(sleeve)?.TrimEnd('.');
            }

            /// <summary>
            /// True for fabrication parts, the listed curve categories, or upright elements. An id
            /// that is null or does not resolve gives false.
            /// </summary>
            private bool Runnable(ElementId id)
            {
                Element element = null;
                try
                {
                    element = id == null ? null : _s._doc.GetElement(id);
                }
                catch
                {
                }
                if (element is null)
                {
                    return false;
                }
                if (element is FabricationPart)
                {
                    return true;
                }
                long category = 0L;
                try
                {
                    // A category that cannot be read leaves 0, so the element falls through to the
                    // IsUpright test.
                    category = element.Category?.Id?.Value ?? 0L;
                }
                catch
                {
                }
                if (category == (long)BuiltInCategory.OST_PipeCurves
                    || category == (long)BuiltInCategory.OST_DuctCurves
                    || category == (long)BuiltInCategory.OST_FlexPipeCurves
                    || category == (long)BuiltInCategory.OST_FlexDuctCurves
                    || category == (long)BuiltInCategory.OST_Conduit
                    || category == (long)BuiltInCategory.OST_CableTray)
                {
                    return true;
                }
                return IsUpright(element);
            }

            /// <summary>
            /// Shows at most five ids. Seven ids read "a, b, c, d, e and 2 more", three read "a, b
            /// and c", one is shown alone, and an empty list gives an empty string.
            /// </summary>
            private static string IdList(List<ElementId> ids)
            {
                List<string> shown = ids.Take(5).Select(i => i.Value.ToString()).ToList();
                if (ids.Count > shown.Count)
                {
                    return string.Join(", ", shown) + " and " + (ids.Count - shown.Count) + " more";
                }
                if (shown.Count > 1)
                {
                    return string.Join(", ", shown.Take(shown.Count - 1)) + " and " + shown[shown.Count - 1];
                }
                return string.Concat(shown);
            }
        }

        public partial class SwallowRotateFailuresPreprocessor : IFailuresPreprocessor
        {
            public ISet<ElementId> LimitToElementIds { get; set; }
        }
    }
}
