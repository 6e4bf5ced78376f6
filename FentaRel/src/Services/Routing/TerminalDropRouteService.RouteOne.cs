/*
 * Routes one air-terminal drop from a fabrication main, from input checks to a finished runout,
 * and returns false with a message whenever a stage cannot go on. The steps run in order. It
 * resolves the level, service and host end connector. It sizes the run from the neck or a CFM
 * band. It may slide the tap toward the diffuser's station, places and sizes a tap, then squares
 * or aims its outlet. It then builds a straight, flex, rigid or elbow-and-fit runout, checks
 * clashes, tidies straights and reports who holds the diffuser neck. All stages share `_doc`, the
 * per-run `_trace` and the caller's `agg`, whose part and warning counts act as marks for slicing
 * out or rolling back this drop's work. Elements and connectors are re-read by id after each
 * `Regenerate`, because earlier handles may be stale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.Helpers;
using FentaRel.Models;

namespace FentaRel.Services.Routing
{
    public sealed partial class TerminalDropRouteService
    {
        public bool RouteOne(FamilyInstance terminal, FabricationPart main, XYZ tapPoint,
                             Options opt, RouteResult agg, out string error)
        {
            // Start with an empty message so a successful call never hands back a stale error.
            error = "";
            // A null options object is replaced by defaults, so every later `opt.` read is safe to
            // make.
            opt = opt ?? new Options();

            // The three inputs are checked before any trace data is written, so a rejected call
            // leaves the trace's terminal and main fields untouched.
            if (terminal == null) { error = "No terminal."; return false; }
            if (main == null) { error = "No main duct."; return false; }
            if (tapPoint == null) { error = "No tap point."; return false; }

            // One trace per captured run, including the failures - that is the point.
            DropTrace trace = _trace ?? new DropTrace();
            // The trace is stored back on the service before any further check, so an early
            // failure still leaves its partial record on `_trace` for the captured run.
            _trace = trace;
            // The terminal id is kept as a number because every warning and error below is
            // prefixed with "Terminal {tid}".
            long tid = terminal.Id.IntegerValueCompat();
            trace.TerminalId = tid;
            trace.MainId = main.Id.IntegerValueCompat();
            trace.TapPoint = tapPoint;

            // ---- the terminal's neck: the size it must connect at, and where its neck end is
            Connector termConn = GetTerminalNeckConnector(terminal);
            // Everything after this works from the neck connector, so a terminal without one ends
            // the drop here.
            if (termConn == null) { error = "Air terminal has no usable connector."; return false; }
            // Only the connector id is kept for later use, because the terminal's connectors are
            // fetched again by id after regenerations (neck fitting planning and the final neck
            // check).
            int termConnId = termConn.Id;

            string levelNote;
            // The level comes from the main first or the terminal, with `levelNote` saying which;
            // an invalid id means no part can be created, so the terminal is skipped with that
            // note in the message.
            ElementId levelId = ResolveLevelId(main, terminal, out levelNote);
            trace.Level = levelNote;
            if (levelId == ElementId.InvalidElementId)
            {
                error = "no Level could be resolved from the main or the terminal (" + levelNote + "); terminal skipped.";
                return false;
            }

            // Taps, straights and fittings are all created from buttons of this configuration's
            // services, so without it nothing can be built.
            FabricationConfiguration cfg = FabricationConfiguration.GetFabricationConfiguration(_doc);
            if (cfg == null) { error = "No fabrication configuration loaded."; return false; }

            // A negative `ServiceId` in the options means "use the main's own service"; a
            // non-negative one forces a specific service for every drop.
            int svcId = opt.ServiceId >= 0 ? opt.ServiceId : SafeServiceId(main);
            FabricationService svc = FindService(cfg, svcId);
            if (svc == null)
            {
                error = $"Fabrication service id={svcId} not found.";
                return false;
            }
            trace.Service = $"{SafeName(svc)} (id {svcId})";

            // ---- the main end at the tap point: the host for the tap, and the centreline
            //      distance that pins the tap to this station ----
            var mainEnds = ConnectorHelper.GetEndConnectors(main);
            // With no end connectors there is nothing to host the tap or measure a centreline
            // distance from.
            if (mainEnds.Count == 0) { error = "Main duct has no end connectors."; return false; }

            Connector host;
            double distAlongCl;
            // The helper picks the end connector to host the tap and returns the distance along
            // the centreline from it to the tap point; a false return is reported as the tap point
            // lying off the main's span.
            if (!PickHostConnectorAndDistance(mainEnds, tapPoint, out host, out distAlongCl))
            {
                error = "Tap point is not on the main's centerline span.";
                return false;
            }
            // The host shape steers the rest of the method: tap candidates, the round-size check,
            // face choice for non-round mains and the squaring step.
            ConnectorProfileType hostShape = SafeShape(host);
            // Round mains carry the historical round tap; square mains need a square tap.
            bool hostIsRound = hostShape == ConnectorProfileType.Round;
            trace.HostShape = hostShape.ToString();
            trace.MainSizeIn = ConnSizeInches(host);
            // The main is re-found through this id after each regeneration, because the `main`
            // handle may be replaced.
            ElementId mainId = main.Id;

            // A host connector is per-build, so the chosen one is recorded by id and re-found
            // on the live main whenever it is needed after a regeneration.
            int hostConnId = host.Id;
            // The first connector is kept as a fallback, so `HostConn` returns it when the main
            // can no longer be fetched or no live connector carries the recorded id.
            Connector firstHostConn = host;
            // Each call re-reads the main and scans its connectors for `hostConnId`; callers use
            // it after `Regenerate` instead of reusing `host`.
            Func<Connector> HostConn = () =>
            {
                if (_doc.GetElement(mainId) is FabricationPart livePart)
                {
                    foreach (Connector c in ConnectorHelper.GetConnectors(livePart, false))
                    {
                        if (c.Id == hostConnId) return c;
                    }
                }
                return firstHostConn;
            };
            // Revit's outward normal at the tap.
            XYZ hostOutward = SafeOutward(host);
            // The boss: the face the drop leaves the main through.
            string face = hostIsRound ? $"{ConnSizeInches(host):0.#} in round" : RectSize(host);

            // A neck size of zero means it could not be read.
            double neckIn = ConnSizeInches(termConn);
            // For example, a neck read as 0 in gives a 6 in run, while a 10 in neck gives a 10 in
            // run unless a CFM band overrides it below.
            double targetIn = neckIn > 0 ? neckIn : 6.0; // 6 in was the old default

            // ---- CFM-band sizing (opt-in). When on and a band matches this diffuser's
            //      airflow it sets BOTH the runout size (overriding the neck size) and the
            //      length of flexible tie-in; otherwise the runout runs at the neck size.
            double flexFt = 0.0;       // flexible tie-in length; 0 = straight to neck
            // Stays 0 when CFM sizing is off, so the trace then records no airflow.
            double cfm = 0.0;          // this diffuser's airflow, 0 = unknown
            // Only a band matched on this drop's airflow counts; the nearest-band flex lookup
            // below does not set this.
            bool rulePicked = false;   // the band answered for this drop's own airflow
            // `why` and `fix` are stitched into size-related errors (tap too big for the main, no
            // wide-enough face), so each branch below rewrites them to match how the size was
            // chosen.
            string why = neckIn > 0 ? $"the run takes the {neckIn:0.#} in neck size" : $"the run defaults to {targetIn:0.#} in";
            // With CFM sizing off, the advice also suggests turning it on.
            string fix = opt.UseCfmSizing ? "Tap a larger main." : "Tap a larger main, or turn on 'Size runouts by CFM' so a CFM band sizes the run.";

            // CFM sizing only runs when the user has turned it on.
            if (opt.UseCfmSizing)
            {
                // The airflow is read from the terminal and its neck connector; zero or less is
                // treated as unknown in the branches below.
                cfm = ReadTerminalCfm(terminal, termConn);
                // `MatchCfmRule` receives the rule list and airflow; a null result means no band
                // applied, and the two branches below then tell unknown airflow apart from an
                // unmatched one.
                CfmSizingRule rule = MatchCfmRule(opt.CfmRules, cfm);
                if (rule != null)
                {
                    rulePicked = true;
                    // A band with no positive round size keeps the neck-based size but still
                    // supplies the flex length.
                    if (rule.RoundSizeInches > 0)
                    {
                        targetIn = rule.RoundSizeInches; // band overrides the neck size
                        why = $"the {cfm:0} CFM band calls for {targetIn:0.#} in";
                        fix = "Tap a larger main or lower the round size of that CFM band.";
                    }
                    // The band's flex length only counts when flex tie-ins are enabled; a negative
                    // band value is clamped to 0, which keeps the runout rigid.
                    flexFt = opt.AddFlex ? Math.Max(0.0, rule.FlexLengthFeet) : 0.0;
                }
                else if (cfm <= 0)
                {
                    // The airflow is zero or unreadable, so no band could match; the run keeps the
                    // neck or default size and a warning says which.
                    why = "the diffuser has no airflow, so " + why;
                    fix = "Tap a larger main or give the diffuser its airflow so a CFM band sizes the run.";
                    agg?.Warnings.Add($"Terminal {tid}: no airflow found; used {(neckIn > 0 ? "neck size" : "default size")} {targetIn:0.#} in.");
                }
                else
                {
                    // The airflow is known but falls outside every band; the warning names the CFM
                    // so the user can add a covering band.
                    why = $"{cfm:0} CFM matches no band, so {why}";
                    fix = $"Tap a larger main or add a CFM band that covers {cfm:0} CFM.";
                    agg?.Warnings.Add($"Terminal {tid}: {cfm:0} CFM matched no sizing band; used {(neckIn > 0 ? "neck size" : "default size")} {targetIn:0.#} in.");
                }
            }

            // Without a band for this drop's own airflow, the flex length comes from the band
            // nearest the run size; no band with a flex length keeps the runout rigid.
            if (opt.AddFlex && !rulePicked)
            {
                // Among bands with a flex length above `Eps`, the one whose round size is closest
                // to the run wins. For example, with bands 6 in/5 ft and 10 in/6 ft and an 8 in
                // run, both are 2 in away, and the stable `OrderBy` keeps the first listed, giving
                // 5 ft.
                CfmSizingRule flexBand = (opt.CfmRules ?? new List<CfmSizingRule>())
                    .Where(r => r != null && r.FlexLengthFeet > Eps)
                    .OrderBy(r => Math.Abs(r.RoundSizeInches - targetIn))
                    .FirstOrDefault();
                // When a fallback band is found its flex length is used and the warning names
                // which band supplied it.
                if (flexBand != null)
                {
                    flexFt = flexBand.FlexLengthFeet;
                    agg?.Warnings.Add($"Terminal {tid}: no CFM band applied, so the flex length is {flexFt:0.#} ft from the {flexBand.RoundSizeInches:0.#} in band (nearest the {targetIn:0.#} in run).");
                }
                else
                {
                    // Flex is on, but no band carries a length, so `flexFt` stays 0 and the route
                    // is treated as rigid.
                    agg?.Warnings.Add($"Terminal {tid}: Flex tie-in is on but no CFM band has a flex length; the runout is rigid to the diffuser.");
                }
            }

            // The chosen sizes go into the trace before any part is built, so a failure later
            // still shows what was attempted.
            trace.NeckIn = neckIn;
            trace.Cfm = cfm;
            trace.TargetIn = targetIn;
            trace.FlexRuleFt = flexFt;

            // ---- the tap must match the main's shape (and the runout's). ----
            bool squarePreferred = string.Equals(opt.TapShape, "square", StringComparison.OrdinalIgnoreCase);
            // The candidates depend on the service, options, host shape and the square preference;
            // `bestInfo` and the two counts only feed the message built when the list is empty.
            var tapNames = ResolveTapCandidates(svc, opt, hostShape, squarePreferred, agg, tid,
                                                out string[] bestInfo, out int tapCandCount, out int tapHardSkips);
            // The candidate names are logged even when empty, so the trace shows what was
            // considered.
            trace.TapCandidates = string.Join("; ", tapNames.Select(b => SafeName(b)));
            // No usable tap button means the drop cannot start; the service palette is written to
            // the log to help pick a button.
            if (tapNames.Count == 0)
            {
                error = NoButtonMessage("tap", svc, hostShape.ToString(), bestInfo, tapCandCount, tapHardSkips);
                _log?.Palette(svc);
                return false;
            }

            // Parts created before this drop are counted so `Skip(createdMark)` later picks out
            // only this drop's parts for the clash check and the tidy; with no aggregate it is 0.
            int createdMark = agg?.CreatedPartIds.Count ?? 0;
            // "Driven" means no flex tie-in will be used: either flex is off or the flex length is
            // not above `Eps`.
            bool driven = !opt.AddFlex || !(flexFt > Eps);
            // A null routing mode counts as "auto"; lower-casing lets the mode comparisons below
            // ignore case.
            string routingMode = (opt.RoutingMode ?? "auto").ToLowerInvariant();
            // `bendTry` gates the rigid path: station alignment, the up-front neck refusal, outlet
            // squaring and `TryRigidRunout` all run only when it is true.
            bool bendTry = driven && opt.AllowOffsetRouting && routingMode != "straight";

            // Neck occupancy check. If the diffuser neck already carries a runout the rigid
            // plan would land on that occupant, so it is refused up front. The owner is
            // captured here and compared with the neck's holders after the drop.
            long neckOwnerBefore = 0L;
            // These stay empty or zero when the neck is free, and a zero `neckOwnerBefore` is what
            // every later neck check tests for.
            string neckHeldBefore = "";
            Element neckOwnerBeforeEl = null;
            HashSet<long> heldBefore = null;
            // `NeckRef` gives what the neck is joined to, or null when it is joined to nothing.
            var neckRefBefore = NeckRef(termConn);
            if (neckRefBefore != null)
            {
                // If the owner cannot be read, the neck is treated as free; the `when` filter lets
                // `RegenerationFailedException` propagate instead of being swallowed.
                try
                {
                    neckOwnerBeforeEl = neckRefBefore.Owner;
                    neckOwnerBefore = neckOwnerBeforeEl.Id.IntegerValueCompat();
                    neckHeldBefore = DescribeNeckHolder(neckOwnerBeforeEl);
                }
                catch (Exception nex) when (!(nex is Autodesk.Revit.Exceptions.RegenerationFailedException))
                {
                    neckOwnerBefore = 0L;
                    neckHeldBefore = "";
                    neckOwnerBeforeEl = null;
                }
                // The physical holders of the neck as well as its owner, so a part that only
                // sits on the neck is not later read as a takeover.
                if (neckOwnerBefore != 0L)
                {
                    // A null result from `PhysicalRefOwners` becomes an empty set; the owner is
                    // added to it, so `heldBefore` always holds at least the owner when the neck
                    // was held.
                    heldBefore = PhysicalRefOwners(termConn) ?? new HashSet<long>();
                    heldBefore.Add(neckOwnerBefore);
                    trace.NeckHeldBy = neckHeldBefore;
                }
            }
            // Only the rigid path is refused here; flex and non-bendTry routes go on, and a held
            // neck is reported at the end instead.
            if (bendTry && neckOwnerBefore != 0L)
            {
                error = NeckTakenForFit + neckHeldBefore + ". Delete or disconnect the runout already on it, or pick another diffuser.";
                return false;
            }

            // ---- Bring the tap to the diffuser's station ------------------------------
            // The diffuser's station is its position folded onto the main's axis. The tap
            // moves at most 24 in along the main and keeps 2 in clear of each end.
            string alignNote = "";
            // `shiftText` is only filled when the tap actually moves by half an inch or more, and
            // it later appears in warnings.
            string shiftText = "";
            // `mainAxis` stays null unless alignment runs; `TryRigidRunout` receives it as-is.
            XYZ mainAxis = null;
            if (bendTry)
            {
                // Any failure during alignment leaves the tap at the picked point and records the
                // reason, rather than failing the drop.
                try
                {
                    // Stations are measured from the host connector's origin along `axis`, in
                    // feet.
                    XYZ hostOrigin = SafeOrigin(host);
                    // The host is an end connector, so its outward normal runs along the main;
                    // negated, it points from that end into the main, making stations positive
                    // along the duct.
                    XYZ axis = SafeOutward(host).Negate().Normalize();
                    mainAxis = axis;
                    XYZ neckDir = SafeOutward(termConn);
                    // This is the cosine between the neck direction and the main; a missing or
                    // zero neck direction counts as 0, meaning perpendicular.
                    double neckAlong = neckDir == null || neckDir.IsZeroLength() ? 0.0 : neckDir.Normalize().DotProduct(axis);
                    // A Z component above 0.1 means the main slopes noticeably, and folding the
                    // diffuser onto a sloped axis is not attempted.
                    if (Math.Abs(axis.Z) > 0.1)
                    {
                        trace.StationNote = "the main is not level, so the tap stayed where it was picked";
                    }
                    else if (Math.Abs(neckAlong) > 0.5)
                    {
                        // A cosine above 0.5 (within 60 degrees of the axis) means the neck looks
                        // along the main, so there is no sideways station to move to.
                        trace.StationNote = "the diffuser neck faces along the main, so the tap stayed where it was picked";
                    }
                    else
                    {
                        // With fewer than two end connectors the segment length is 0, which falls
                        // into the "too short" branch below.
                        var ends = ConnectorHelper.GetEndConnectors(main);
                        double segLen = ends.Count >= 2 ? ends[0].Origin.DistanceTo(ends[1].Origin) : 0.0;
                        // The tap's centre must keep half the run diameter plus 2 in from each
                        // end. For example, an 8 in run gives (4 + 2) / 12 = 0.5 ft, so the
                        // segment must be longer than 1 ft for the tap to move.
                        double endClear = (targetIn / 2.0 + 2.0) / 12.0;
                        // The diffuser's neck origin is projected onto the axis, giving its
                        // station in feet from the host end.
                        double termStation = (termConn.Origin - hostOrigin).DotProduct(axis);
                        // 1/16 in is close enough to count as lined up.
                        if (segLen <= 2.0 * endClear)
                        {
                            // 1/192 ft is 1/16 in; the note is only written when the diffuser is
                            // not already lined up with the picked point.
                            if (Math.Abs(termStation - distAlongCl) > 1.0 / 192.0)
                            {
                                alignNote = $"the picked main segment is only {segLen * 12.0:0.#} in long, too short to move the tap";
                            }
                        }
                        else
                        {
                            // The wanted station is the diffuser's station clamped into the
                            // allowed span. For example, with a 10 ft segment, 0.5 ft clearance
                            // and the diffuser at 12 ft, it becomes 9.5 ft.
                            double wantStation = Math.Max(endClear, Math.Min(segLen - endClear, termStation));
                            if (Math.Abs(wantStation - termStation) > 1.0 / 192.0)
                            {
                                // `beyond` is how far the diffuser lies past either end; in the
                                // example above it is 2 ft, reported as 24 in.
                                double beyond = termStation < 0 ? -termStation : termStation > segLen ? termStation - segLen : 0.0;
                                // A diffuser past an end gets the "beyond" note; one inside the
                                // span but within the end clearance gets the "too close" note.
                                alignNote = beyond > 1.0 / 192.0
                                    ? $"the diffuser lies {beyond * 12.0:0.#} in beyond the end of the picked main segment"
                                    : $"the diffuser is within {endClear * 12.0:0.#} in of the end of the picked main segment, too close for a tap";
                            }
                            // The shift is measured from the picked tap point, not from the
                            // diffuser, since the tap moves from where it was picked.
                            double shift = wantStation - distAlongCl;
                            if (Math.Abs(shift) > 1.0 / 192.0)
                            {
                                // Another tap already at the wanted station, pointing the same
                                // squared way toward the diffuser, blocks the move; no id is
                                // excluded because the new tap does not exist yet.
                                long existingTap = TapAlreadyAt(main, hostOrigin, axis, wantStation, targetIn,
                                                                SquareDirection(ProjectToPlane(termConn.Origin - hostOrigin, axis)), null);
                                // A blocking tap leaves the tap at the picked point, and the note
                                // explains why.
                                if (existingTap != 0L)
                                {
                                    alignNote = $"a tap (element {existingTap}) is already on the main where the tap would line up with the diffuser";
                                    trace.StationNote = alignNote + ", so the tap stayed where it was picked";
                                }
                                else if (Math.Abs(shift) <= 2.0)
                                {
                                    // Moves of up to 2 ft (24 in) are taken, so the tap is later
                                    // placed at the diffuser's station.
                                    distAlongCl = wantStation;
                                    trace.StationShiftIn = shift * 12.0;
                                    // Moves under half an inch happen silently; only larger ones
                                    // get `shiftText` and a warning after routing.
                                    if (Math.Abs(shift) >= 0.5 / 12.0)
                                    {
                                        shiftText = $"{Math.Abs(shift) * 12.0:0.#} in";
                                    }
                                }
                                else
                                {
                                    // A move of more than 24 in is refused, and the tap stays at
                                    // the picked point.
                                    trace.StationNote = $"the diffuser is {Math.Abs(shift) * 12.0:0.#} in along the main from the tap point; more than {24.0:0} in, so the tap stayed where it was picked";
                                    alignNote = $"the diffuser is {Math.Abs(shift) * 12.0:0.#} in along the main from the tap point";
                                }
                            }
                        }
                    }
                }
                catch (Exception aex) when (!(aex is Autodesk.Revit.Exceptions.RegenerationFailedException))
                {
                    // The alignment failure is only traced; the drop goes on with the picked
                    // distance.
                    trace.StationNote = "tap alignment skipped: " + aex.Message;
                }
            }

            // A round tap larger than a round main cannot be placed on it.
            if (hostIsRound)
            {
                // A round main's size decides whether the round tap can sit on it at all.
                double mainIn = ConnSizeInches(host);
                // For example, a 10 in tap on an 8 in round main fails here, with `why` and `fix`
                // explaining where the 10 in came from; an unreadable main size (0) skips the
                // check.
                if (mainIn > 0 && targetIn > mainIn + SizeTolIn)
                {
                    error = $"a {targetIn:0.#} in tap does not fit the {mainIn:0.#} in round main ({why}). {fix}";
                    return false;
                }
            }

            // ===================== place the tap at the requested station ========
            FabricationPart tap = null;
            // These collect the chosen button's name and the reasons each earlier candidate was
            // dropped.
            string tapName = "";
            var tapFailures = new List<string>();
            // `ChooseTapFace` writes this for non-round mains; it stays negative infinity for
            // round mains and is read again when the outlet turns out to point away.
            double bestFacing = double.NegativeInfinity;
            // At most the first three candidates are tried; each failure is recorded and the next
            // one is tried.
            foreach (FabricationServiceButton button in tapNames.Take(3))
            {
                string name = SafeName(button);
                double faceAngle = 0.0;
                string facesNote = "";
                // Round mains take the tap at angle 0; other mains pick the face that best suits
                // the diffuser.
                if (!hostIsRound)
                {
                    faceAngle = ChooseTapFace(button, targetIn, levelId, HostConn, distAlongCl, hostOutward, termConn.Origin,
                                              out facesNote, out int facesTried, out int facesWide, out bestFacing);
                    // When faces were tried and none is wide enough, no other button can help, so
                    // the whole drop fails here rather than moving to the next candidate.
                    if (facesTried > 0 && facesWide == 0)
                    {
                        trace.TapFaces = facesNote;
                        error = $"no face of the {face} main is wide enough for a {targetIn:0.#} in tap ({why}). {fix} Faces tried: {facesNote}";
                        return false;
                    }
                }

                FabricationPart part;
                string createHow;
                try
                {
                    // `CreateSized` builds the part at the run size on the level; `createHow` says
                    // how the size was applied and goes to the trace.
                    part = CreateSized(button, targetIn, levelId, out createHow);
                }
                catch (Exception cex) when (!(cex is Autodesk.Revit.Exceptions.RegenerationFailedException))
                {
                    // A creation error skips to the next candidate, with the message kept for the
                    // final error or warning.
                    tapFailures.Add("'" + name + "': Create failed: " + cex.Message);
                    continue;
                }
                // A null part also means this candidate is skipped.
                if (part == null)
                {
                    tapFailures.Add("'" + name + "': Create returned null");
                    continue;
                }

                // The default is true, so a pattern whose tap flag cannot be read is still tried
                // as a tap.
                bool isTap = true;
                try
                {
                    isTap = part.IsATap();
                }
                catch (Exception tex) when (!(tex is Autodesk.Revit.Exceptions.RegenerationFailedException))
                {
                    // unreadable pattern: tried as a tap
                }
                // A part that is not a tap is deleted before moving on, so no stray part is left
                // in the model.
                if (!isTap)
                {
                    tapFailures.Add("'" + name + "' is not a tap pattern (IsATap false)");
                    SafeDelete(part);
                    continue;
                }

                // The first try uses the chosen face angle; `placedVia` tells which tap connector
                // was used.
                bool placed = TryPlaceAsTap(part, HostConn, distAlongCl, faceAngle, out int placedVia, out string placeFail);
                // A face refused at placement gets a second try on the 0 degree face, and the note
                // records the refusal.
                if (!placed && Math.Abs(faceAngle) > 1e-9)
                {
                    placed = TryPlaceAsTap(part, HostConn, distAlongCl, 0.0, out placedVia, out string placeFailFlat);
                    if (placed)
                    {
                        facesNote += $"; face {Deg(faceAngle)} refused when placed ({placeFail}), placed at 0 deg";
                        faceAngle = 0.0;
                    }
                    else
                    {
                        // Both refusals are kept so the final error shows why each angle failed.
                        placeFail = placeFail + " | at 0 deg: " + placeFailFlat;
                    }
                }
                // A tap that could not be placed is deleted, and the next candidate is tried.
                if (!placed)
                {
                    tapFailures.Add("'" + name + "': " + placeFail);
                    SafeDelete(part);
                    continue;
                }

                // The first placed candidate wins, and the loop stops at `break`.
                tap = part;
                tapName = name;
                trace.TapButton = name;
                trace.TapCreate = createHow;
                trace.TapPlacedVia = "connector " + placedVia.ToString() + (Math.Abs(faceAngle) > 1e-9 ? ", face turned " + Deg(faceAngle) : "");
                trace.TapFaces = facesNote;
                try
                {
                    // The product list entry count is traced, or -1 when it cannot be read.
                    trace.TapProductEntries = part.GetProductListEntryCount();
                }
                catch (Exception pex) when (!(pex is Autodesk.Revit.Exceptions.RegenerationFailedException))
                {
                    trace.TapProductEntries = -1;
                }
                break;
            }
            // Every candidate failed; the error lists each one's failure in order.
            if (tap == null)
            {
                error = "no tap candidate could be placed on the " + hostShape.ToString() + " main: " + string.Join(" | ", tapFailures);
                return false;
            }
            // The tap is the first part this drop adds, so it falls inside the `createdMark` slice
            // used by the clash check and the tidy.
            agg?.CreatedPartIds.Add(tap.Id);
            // Success after earlier failures is still reported, so the user knows the preferred
            // button did not work.
            if (tapFailures.Count > 0)
            {
                agg?.Warnings.Add($"Terminal {tid}: used tap '{tapName}' after: {string.Join(" | ", tapFailures)}");
            }

            // Placement changes the model, so the document is regenerated and the main, host
            // connector and tap are re-fetched before their connectors are read.
            _doc.Regenerate();
            main = _doc.GetElement(mainId) as FabricationPart ?? main;
            host = HostConn();
            tap = _doc.GetElement(tap.Id) as FabricationPart ?? tap;
            // The outlet is the tap connector that is not on the host; without a free one no
            // runout can attach.
            Connector outlet = GetTapOutletConnector(tap, host);
            if (outlet == null) { error = "Tap has no free outlet connector after placement."; return false; }
            double outletIn = ConnSizeInches(outlet);
            // An outlet more than `SizeTolIn` off the run size is resized; the lambda re-reads the
            // outlet by id so the size check sees the part after each attempt.
            if (Math.Abs(outletIn - targetIn) > SizeTolIn)
            {
                int outletId = outlet.Id;
                string how, skipped;
                bool sized = TrySetPartSize(tap, outlet, targetIn, () => ConnSizeInches(ConnRefresh(tap, outletId) ?? outlet), out how, out skipped);
                // Resizing may rebuild the connectors, so the outlet is found again, falling back
                // to the id lookup and then to the old handle.
                outlet = GetTapOutletConnector(tap, host) ?? ConnRefresh(tap, outletId) ?? outlet;
                outletIn = ConnSizeInches(outlet);
                trace.TapSizeHow = sized ? how : "unsized: " + skipped;
                // A failed resize is a warning, not a failure; the drop continues with the outlet
                // size it has.
                if (!sized)
                {
                    agg?.Warnings.Add($"Terminal {tid}: tap '{tapName}' outlet stayed at {outletIn:0.##} in (wanted {targetIn:0.##} in): {skipped}. {SizeRemedy}");
                }
            }
            else
            {
                trace.TapSizeHow = "at creation";
            }

            trace.OutletShape = SafeShape(outlet).ToString();
            trace.OutletIn = outletIn;
            // A non-round outlet is only warned about; the runout is still attempted.
            if (SafeShape(outlet) != ConnectorProfileType.Round)
            {
                agg?.Warnings.Add($"Terminal {tid}: tap '{tapName}' outlet is {SafeShape(outlet)}; the round runout will not couple to it without a square-to-round. Use the round tap shape or add the transition by hand.");
            }

            // ---- square the round tap's outlet to the diffuser when a level main allows it ----
            XYZ squareDir = null;
            // `squareDir` is the direction the outlet is squared to; `squareAlt` is a second
            // direction kept for a retry if the rigid runout does not fit the first.
            XYZ squareAlt = null;
            // The host is an end connector, so a near-zero Z in its outward normal means the main
            // is level; squaring only runs for round taps on a level main in the rigid path.
            XYZ tapOutward = SafeOutward(HostConn());
            if (bendTry && hostIsRound && tapOutward != null && !tapOutward.IsZeroLength() && Math.Abs(tapOutward.Normalize().Z) <= 0.1)
            {
                XYZ hostOut = SafeOutward(HostConn());
                XYZ hostAt = SafeOrigin(HostConn());
                // The diffuser's offset from the host is projected onto the plane across the main,
                // giving its bearing as seen looking along the duct.
                XYZ bearing = hostOut == null || hostAt == null ? null : ProjectToPlane(termConn.Origin - hostAt, hostOut.Normalize());
                // `SquareDirection` turns that bearing into one squared direction; null means no
                // squared aim is offered.
                XYZ squareFirst = SquareDirection(bearing);
                if (squareFirst != null)
                {
                    // `mainDir` runs along the main into the part, matching the axis used for
                    // stations above.
                    XYZ mainDir = hostOut.Normalize().Negate();
                    XYZ flat = new XYZ(bearing.X, bearing.Y, 0.0);
                    // The other squared direction is the one the first is not: if the first is
                    // vertical, the other is the flat bearing; otherwise it is straight up or
                    // down, following the bearing's Z sign, with zero counting as down.
                    XYZ squareOther = Math.Abs(squareFirst.Z) > 0.5
                        ? (flat.GetLength() > 1e-9 ? flat.Normalize() : null)
                        : (bearing.Z > 0 ? XYZ.BasisZ : XYZ.BasisZ.Negate());

                    // How far the diffuser lies off an outlet aimed along dir.
                    double OffAxis(XYZ dir) => Math.Abs(dir.Z) > 0.5
                        ? flat.GetLength()
                        : (bearing - dir.Multiply(bearing.DotProduct(dir))).GetLength();
                    // The off-axis distance is in feet, so it is turned into inches before
                    // comparing with the straight tolerance.
                    bool WithinStraight(XYZ dir) => OffAxis(dir) * 12.0 <= opt.StraightOffsetToleranceInches;

                    // If the diffuser already lies within the straight tolerance of the squared
                    // axis, squaring adds nothing and the outlet simply aims at it.
                    if (WithinStraight(squareFirst))
                    {
                        trace.SquareNote = $"not squared: {SquareWord(squareFirst)} the diffuser would be {OffAxis(squareFirst) * 12.0:0.#} in off the outlet axis, inside the straight tolerance, so the outlet aims at it";
                    }
                    else
                    {
                        // Existing taps at this station aimed the same way are looked for,
                        // excluding the new tap itself by id.
                        long tapThere = TapAlreadyAt(main, hostAt, mainDir, distAlongCl, targetIn, squareFirst, tap.Id);
                        // The other direction is only usable when it is not itself within the
                        // straight tolerance and no existing tap already points that way.
                        bool otherFree = squareOther != null && !WithinStraight(squareOther)
                                         && TapAlreadyAt(main, hostAt, mainDir, distAlongCl, targetIn, squareOther, tap.Id) == 0L;
                        // The first direction is free: it is used, and the other is kept as the
                        // alternative if it is also free.
                        if (tapThere == 0L)
                        {
                            squareDir = squareFirst;
                            if (otherFree)
                            {
                                squareAlt = squareOther;
                            }
                        }
                        else if (otherFree)
                        {
                            // The first direction is taken by another tap, so the other is used
                            // directly and no alternative remains.
                            squareDir = squareOther;
                            trace.SquareNote = $"a tap (element {tapThere}) already points {SquareWord(squareFirst)} there";
                        }
                        else
                        {
                            // Both directions are unavailable, so `squareDir` stays null and the
                            // outlet aims straight at the diffuser.
                            trace.SquareNote = $"not squared: a tap (element {tapThere}) already points {SquareWord(squareFirst)} there, so the outlet aims at the diffuser";
                        }
                    }
                    if (squareDir != null)
                    {
                        trace.SquareAim = SquareWord(squareDir);
                    }
                }
            }

            // A null `squareDir` makes the aim straight at the diffuser; otherwise the outlet is
            // turned to the squared direction. The before, quality and turn values only go to the
            // trace.
            string aimNote = AimOutletAtTerminal(tap, HostConn(), termConn.Origin, hostShape,
                                                 out double aimBefore, out double aimQuality, out double aimTurn, squareDir);
            // Aiming rotates the tap, so the document is regenerated and the tap, host and outlet
            // are re-read before the outlet direction is checked.
            _doc.Regenerate();
            tap = _doc.GetElement(tap.Id) as FabricationPart ?? tap;
            host = HostConn();
            outlet = GetTapOutletConnector(tap, host) ?? outlet;
            trace.AimBefore = aimBefore;
            trace.AimQuality = aimQuality;
            trace.AimTurn = Math.Abs(aimTurn) > 1e-9 ? Deg(aimTurn) : "";
            trace.AimNote = aimNote ?? "";
            // A non-empty aim note is passed on as a warning; the drop still goes on.
            if (!string.IsNullOrEmpty(aimNote))
            {
                agg?.Warnings.Add($"Terminal {tid}: {aimNote}");
            }

            XYZ outletDir = SafeOutward(outlet);
            XYZ toTerm = termConn.Origin - (SafeOrigin(outlet) ?? termConn.Origin);
            // `aimDot` is the cosine between the outlet and the diffuser bearing; a diffuser at
            // the outlet origin counts as 1, a perfect aim.
            double aimDot = toTerm.IsZeroLength() ? 1.0 : outletDir.DotProduct(toTerm.Normalize());
            trace.OutletDir = Fmt(outletDir);
            trace.AimDot = aimDot;
            // 0.05 is the cosine of about 87 degrees, so an outlet within about 3 degrees of
            // square to the bearing, or pointing back, ends the drop.
            if (aimDot <= 0.05)
            {
                error = $"tap outlet points away from the terminal after aiming (outlet {Fmt(outletDir)}, terminal bearing {Fmt(toTerm.IsZeroLength() ? outletDir : toTerm.Normalize())}).";
                // For non-round mains the error explains which face case applied, using the notes
                // from the face trial.
                if (!hostIsRound)
                {
                    string tried = trace.TapFaces ?? "";
                    // The trial picked a face toward the diffuser, but placement fell back to 0
                    // degrees.
                    if (tried.IndexOf("refused when placed", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        error = error + " The face that looks toward the diffuser passed its trial but was refused when the tap was placed. Faces tried: " + tried;
                    }
                    else if (bestFacing > 0.05)
                    {
                        error = string.Concat(error, $" Every face of the main was tried; the faces that look toward the diffuser are narrower than the {targetIn:0.#} in tap ({why}). {fix} Faces tried: {tried}");
                    }
                    else
                    {
                        // No face looked toward the diffuser at all, so the diffuser lies along or
                        // beyond the main.
                        error = error + " Every face of the main was tried and none looks toward the diffuser; it lies along or beyond the main. Tap a main that runs beside or over the diffuser. Faces tried: " + tried;
                    }
                }
                return false;
            }

            // ---- straight, flex or offset ----
            double offsetIn = LateralOffsetInches(outlet, termConn.Origin);
            // The clash tube radius is half the run diameter in feet; for example, an 8 in run
            // gives 0.333 ft.
            double radiusFt = targetIn / 12.0 / 2.0;
            // A negative buffer is treated as 0.
            double bufferFt = Math.Max(0.0, opt.ClashBufferInches) / 12.0;
            // The tap, main and terminal touch the runout by design, so they are left out of every
            // clash test.
            var ignore = new HashSet<ElementId> { tap.Id, main.Id, terminal.Id };
            // A null clash service turns off every clash test below.
            RunoutClashService clash = opt.AvoidClashes ? new RunoutClashService(_doc, opt.IncludeLinksInClash) : null;
            string mode = (opt.RoutingMode ?? "auto").ToLowerInvariant();
            // The diffuser's sideways offset from the outlet axis decides whether a straight drop
            // is even possible.
            bool withinStraight = offsetIn <= opt.StraightOffsetToleranceInches;
            trace.OffsetIn = offsetIn;
            bool straightClashes = false;
            string straightClash = "";
            // A straight path is only clash-checked when it would be used, that is when the
            // diffuser is within the straight tolerance.
            if (clash != null && withinStraight)
            {
                straightClashes = clash.PathClashes(new List<XYZ> { outlet.Origin, termConn.Origin }, radiusFt, bufferFt, ignore, out straightClash);
            }
            trace.StraightClash = straightClashes ? straightClash : "";

            bool useOffset;
            // "straight" forces a straight drop; the two named offset modes force an offset; any
            // other mode string behaves like "auto".
            if (mode == "straight")
            {
                useOffset = false;
            }
            else if (mode == "offset-45-down" || mode == "offset-90")
            {
                useOffset = true;
            }
            else
            {
                // In auto mode an offset is used when the diffuser is off the axis or the straight
                // path clashes.
                useOffset = !withinStraight || straightClashes;
            }

            TerminalDropRoutePolicy.FlexPlan flexPlan = null;
            // Same condition as `!driven`: flex is on and a usable flex length exists.
            bool wantFlex = opt.AddFlex && flexFt > Eps;
            string flexClash = "";
            // A flex plan is only made for offset drops; a straight drop takes its flex through
            // `RouteStraightDrop` with the plain `flexFt`.
            if (useOffset && wantFlex)
            {
                double flexIn = targetIn;
                string neckFitting;
                // `NeckFittingFt` returns the length of the fitting on the neck and names it in
                // `neckFitting`; the plan counts that length against the flex.
                double neckFitFt = NeckFittingFt(svc, opt, levelId, termConn, targetIn, neckIn, out neckFitting);
                // The neck connector, tap and outlet are re-fetched by id, so the plan is made
                // from current handles.
                termConn = ConnectorHelper.GetConnectors(_doc.GetElement(terminal.Id), true)
                               .FirstOrDefault(c => c.Id == termConnId) ?? termConn;
                tap = _doc.GetElement(tap.Id) as FabricationPart ?? tap;
                outlet = GetTapOutletConnector(tap, HostConn()) ?? outlet;
                flexPlan = PlanFlexRunout(outlet, termConn, flexFt, neckFitFt, flexIn / 12.0, neckFitting);
                trace.FlexPlan = DescribeFlexPlan(flexPlan, neckFitting);
                if (flexPlan.Feasible && clash != null)
                {
                    double flexRadiusFt = targetIn / 24.0;
                    // A clash on the flex path is only warned about; the drop is still routed, and
                    // `flexClash` is kept so the final clash check does not repeat the same
                    // warning.
                    if (clash.PathClashes(FlexPathPoints(outlet, termConn, flexPlan), flexRadiusFt, bufferFt, ignore, out flexClash))
                    {
                        trace.FlexPlan = trace.FlexPlan + "; clashes " + flexClash;
                        agg?.Warnings.Add($"Terminal {tid}: flex runout clashes ({flexClash}); routed anyway, review it.");
                    }
                    else
                    {
                        flexClash = "";
                    }
                }
            }
            bool flexOk = flexPlan != null && flexPlan.Feasible;
            // The reason is only kept when flex was wanted and the plan came back infeasible; it
            // is used in warnings and errors below.
            string flexWhyNot = wantFlex && flexPlan != null && !flexPlan.Feasible ? flexPlan.Reason : "";

            // An offset is needed but no flex can take it and elbow routing is off, so the method
            // either fails or falls back to a straight drop.
            if (useOffset && !flexOk && !opt.AllowOffsetRouting)
            {
                if (mode == "offset-45-down" || mode == "offset-90")
                {
                    agg?.Warnings.Add($"Terminal {tid}: routing mode '{mode}' ignored because 'Route offset drops with an elbow' is off; straight drop attempted.");
                }
                // An off-axis diffuser cannot be reached straight, so the drop fails; the message
                // adds the flex reason and warns that a held neck would still block it.
                if (!withinStraight)
                {
                    error = string.Concat(
                        $"terminal is {offsetIn:0.#} in off the tap outlet axis (straight tolerance {opt.StraightOffsetToleranceInches:0.#} in) and 'Route offset drops with an elbow' is off",
                        flexWhyNot.Length > 0 ? "; the flex tie-in cannot take it (" + flexWhyNot + ")" : "",
                        ". Pick the tap point above the terminal or turn the switch on.",
                        neckOwnerBefore != 0L ? " The diffuser neck is still connected to " + neckHeldBefore + "; with the switch on this drop would still fail until that runout is deleted or disconnected." : "");
                    return false;
                }
                // The diffuser is within tolerance and only a clash pushed toward an offset, so
                // the straight drop is kept with a warning.
                if (straightClashes)
                {
                    agg?.Warnings.Add($"Terminal {tid}: straight drop clashes ({straightClash}); offset routing is off so the straight drop was kept. Review the runout.");
                }
                useOffset = false;
            }

            bool routed;
            string keptClash = "";
            string flexNote = "";
            if (!useOffset)
            {
                trace.Route = "straight";
                // Straight drop: the runout's flex length, if any, still comes from `flexFt`, and
                // a null plan is passed.
                routed = RouteStraightDrop(svc, opt, levelId, tid, outlet, termConn, targetIn, neckIn, flexFt, agg, out error, null);
            }
            else if (flexOk)
            {
                // Flex offset: the flex takes the offset, so no elbow is built even in the
                // explicit elbow modes.
                trace.Route = "flex offset";
                if (mode == "offset-45-down" || mode == "offset-90")
                {
                    string elbowWord = mode == "offset-90" ? "90 degree" : "45 degree";
                    // The rigid portion is only mentioned when the plan has one.
                    string rigidPart = flexPlan.RigidFt > 0
                        ? string.Format(CultureInfo.InvariantCulture, "{0:0.#} ft of rigid round and ", flexPlan.RigidFt)
                        : "";
                    agg?.Warnings.Add(withinStraight
                        ? $"Terminal {tid}: the diffuser is under the tap outlet, so no {elbowWord} elbow was added; {rigidPart}{flexPlan.EstimatedFlexFt:0.#} ft of flex drop straight to it."
                        : $"Terminal {tid}: {rigidPart}{flexPlan.EstimatedFlexFt:0.#} ft of flex take the {offsetIn:0.#} in offset, so no {elbowWord} elbow was added.");
                }
                // A tight bend only warns; the extra clause about the dip past the neck or its
                // fitting is added only when the dip is at least half an inch.
                if (flexPlan.TightBend)
                {
                    agg?.Warnings.Add(string.Format(CultureInfo.InvariantCulture,
                        "Terminal {0}: the flex bends at about a {1:0.#} in radius, under its {2:0.#} in diameter (one diameter is the usual minimum for flex duct){3}; review the runout.",
                        tid, flexPlan.MinBendRadiusFt * 12.0, targetIn,
                        flexPlan.DipFt * 12.0 >= 0.5
                            ? string.Format(CultureInfo.InvariantCulture, " and runs about {0:0.#} in past {1} before turning back into it",
                                flexPlan.DipFt * 12.0,
                                flexPlan.FittingAtNeckFt > Eps
                                    ? "the end of the " + (SafeShape(termConn) == ConnectorProfileType.Round ? "reducer" : "transition") + " on the neck"
                                    : "the neck")
                            : ""));
                }
                // A rise of an inch or more above the outlet, caused by the neck fitting's length,
                // is warned about.
                if (flexPlan.RiseFt * 12.0 >= 1.0)
                {
                    agg?.Warnings.Add(string.Format(CultureInfo.InvariantCulture,
                        "Terminal {0}: the {1} on the neck stands {2:0.#} in out from it, so the flex rises about {3:0.#} in above the tap outlet to reach it; review the runout.",
                        tid, SafeShape(termConn) == ConnectorProfileType.Round ? "reducer" : "transition Revit adds",
                        flexPlan.FittingAtNeckFt * 12.0, flexPlan.RiseFt * 12.0));
                }
                // The same straight-drop routine builds the flex route when given the plan.
                routed = RouteStraightDrop(svc, opt, levelId, tid, outlet, termConn, targetIn, neckIn, flexFt, agg, out error, flexPlan);
            }
            else
            {
                // Outside the rigid path, an auto-mode clash is reported now; the rigid path
                // reports it later, once it knows what was built.
                if (!bendTry && mode == "auto" && straightClashes)
                {
                    agg?.Warnings.Add($"Terminal {tid}: straight drop clashes ({straightClash}); routing a 45 degree down-under offset.");
                }
                // The index of the flex warning is kept so that, if the elbow route also fails,
                // this warning can be removed and its text moved into the error.
                int flexWarnAt = -1;
                if (flexWhyNot.Length > 0)
                {
                    flexWarnAt = agg?.Warnings.Count ?? -1;
                    agg?.Warnings.Add($"Terminal {tid}: the flex tie-in could not take this drop ({flexWhyNot}), so it was routed with an elbow and no flex. {FlexAdvice(flexPlan.Code, SafeShape(termConn) == ConnectorProfileType.Round)}");
                }
                int elbowDeg = mode == "offset-90" ? 90 : 45;
                // Without `bendTry`, only the elbow-and-fit route is tried.
                if (!bendTry)
                {
                    trace.Route = "offset-" + elbowDeg.ToString();
                    routed = RouteWithStretchAndFit(svc, opt, levelId, tid, tap, outlet, termConn, targetIn, elbowDeg, agg, out error);
                    // The index is checked against the current count because the routing call may
                    // have changed the warning list.
                    if (!routed && flexWarnAt >= 0 && agg != null && flexWarnAt < agg.Warnings.Count)
                    {
                        agg.Warnings.RemoveAt(flexWarnAt);
                        flexNote = (" The flex tie-in could not take this drop (" + flexWhyNot + "), so the elbow route was tried. "
                                    + FlexAdvice(flexPlan.Code, SafeShape(termConn) == ConnectorProfileType.Round)
                                        .Replace("Finish the run by hand.", "Draw this runout by hand.")).TrimEnd();
                    }
                }
                else
                {
                    // ---- rigid runout; a failed attempt is rolled back to these marks ----
                    int rigidMark = agg?.CreatedPartIds.Count ?? 0;
                    // The part and warning counts, plus the reducer trace fields, mark the state
                    // before the rigid attempt, so `RollBackRigid` can undo exactly what that
                    // attempt added.
                    int warnMark = agg?.Warnings.Count ?? 0;
                    string redBtn0 = trace.ReducerButton;
                    string redHow0 = trace.ReducerCreate;
                    var undone = new List<string>();

                    string rigidWhy, rigidStage;
                    // The first rigid attempt uses the squaring chosen above (null override);
                    // `rigidStage` names where it stopped when it fails.
                    bool rigidBuilt = TryRigidRunout(svc, opt, levelId, tid, tap, outlet, termConn, HostConn, mainAxis,
                                                     targetIn, neckIn, agg, null, out rigidWhy, out rigidStage);
                    // A neck-stage failure is rolled back and ends the drop, because no other
                    // route can get past a neck that is already held.
                    if (!rigidBuilt && rigidStage == "neck")
                    {
                        RollBackRigid(agg, trace, rigidMark, warnMark, redBtn0, redHow0, undone);
                        error = rigidWhy + ". Delete or disconnect the runout already on it, or pick another diffuser.";
                        return false;
                    }
                    if (!rigidBuilt)
                    {
                        RollBackRigid(agg, trace, rigidMark, warnMark, redBtn0, redHow0, undone);
                        // For a reducer-stage failure the undone steps are folded into the reason;
                        // otherwise they are only noted in the trace.
                        if (rigidStage == "reducer" && undone.Count > 0)
                        {
                            rigidWhy = rigidWhy + " (" + string.Join("; ", undone.Select(u => u.TrimEnd('.'))) + ")";
                        }
                        else if (undone.Count > 0)
                        {
                            trace.RigidPlan = trace.RigidPlan + "; rolled back: " + string.Join(" | ", undone);
                        }
                        undone.Clear();
                        // Only a failure while planning the layout is retried, and only when a
                        // second squared direction was kept.
                        if (rigidStage == "plan" && squareAlt != null)
                        {
                            string firstPlan = trace.RigidPlan;
                            string firstAim = trace.SquareAim;
                            string altWhy, altStage;
                            // The retry passes `squareAlt` as the squaring override; on success
                            // the trace is rewritten to show the first direction did not fit.
                            if (TryRigidRunout(svc, opt, levelId, tid, tap, outlet, termConn, HostConn, mainAxis,
                                               targetIn, neckIn, agg, squareAlt, out altWhy, out altStage))
                            {
                                rigidBuilt = true;
                                trace.SquareAim = SquareWord(squareAlt) + " (" + firstAim + " did not fit)";
                                trace.RigidPlan = firstPlan + "; then squared " + SquareWord(squareAlt) + ": " + trace.RigidPlan;
                                tap = _doc.GetElement(tap.Id) as FabricationPart ?? tap;
                                trace.OutletDir = Fmt(SafeOutward(GetTapOutletConnector(tap, HostConn())));
                            }
                            else
                            {
                                // A failed retry is rolled back to the same marks, so both
                                // attempts leave no parts or warnings behind.
                                RollBackRigid(agg, trace, rigidMark, warnMark, redBtn0, redHow0, undone);
                                trace.RigidPlan = firstPlan + "; squared " + SquareWord(squareAlt) + " instead: " + altWhy
                                                  + (undone.Count > 0 ? "; rolled back: " + string.Join(" | ", undone) : "");
                                undone.Clear();
                            }
                        }
                    }

                    if (rigidBuilt)
                    {
                        trace.Route = "rigid " + trace.RigidShape;
                        routed = true;
                        // The auto-mode clash found earlier is now reported, according to whether
                        // the rigid runout went around it or had to stay straight.
                        if (mode == "auto" && straightClashes)
                        {
                            if (trace.RigidShape == "straight")
                            {
                                agg?.Warnings.Add($"Terminal {tid}: straight drop clashes ({straightClash}); the diffuser is in line with the tap outlet, so no offset could go around it and the rigid runout was built straight. Review the runout.");
                                // This clash is kept so the final clash check does not warn about
                                // it a second time.
                                keptClash = straightClash;
                            }
                            else
                            {
                                agg?.Warnings.Add($"Terminal {tid}: straight drop clashes ({straightClash}); a rigid {trace.RigidShape} runout was routed instead.");
                            }
                        }
                        // Auto mode asks for no particular angle (0), so the mismatch warning only
                        // appears in the explicit elbow modes.
                        int askedDeg = mode == "offset-90" ? 90 : mode == "offset-45-down" ? 45 : 0;
                        // The built angle is read from the trace text; when both 45 and 90 appear,
                        // 45 is reported.
                        string builtDeg = trace.RigidElbows.Contains("45") ? "45" : trace.RigidElbows.Contains("90") ? "90" : "";
                        if (askedDeg > 0 && builtDeg.Length > 0 && builtDeg != askedDeg.ToString(CultureInfo.InvariantCulture))
                        {
                            agg?.Warnings.Add($"Terminal {tid}: no {askedDeg} degree layout fits this drop, so the rigid runout was built with {builtDeg} degree elbows ({trace.RigidShape}).");
                        }
                    }
                    else
                    {
                        // The rigid runout failed, so its reason is added to the plan and the drop
                        // falls back to an elbow with Revit's fit.
                        trace.RigidPlan = trace.RigidPlan + (trace.RigidPlan.Length > 0 ? "; " : "") + "not built: " + rigidWhy;
                        trace.RigidTarget = "";
                        // The station note explains the failure when the tap could not be moved
                        // into line with the diffuser.
                        if (alignNote.Length > 0)
                        {
                            rigidWhy = rigidWhy + "; " + alignNote + ", so the tap could not line up with it";
                        }
                        if (mode == "auto" && straightClashes)
                        {
                            agg?.Warnings.Add($"Terminal {tid}: straight drop clashes ({straightClash}); routing a 45 degree down-under offset.");
                        }
                        trace.Route = "offset-" + elbowDeg.ToString();
                        // Warnings added by the fit route after this mark can be replaced below
                        // with one combined warning.
                        int fitWarnMark = agg?.Warnings.Count ?? 0;
                        routed = RouteWithStretchAndFit(svc, opt, levelId, tid, tap, outlet, termConn, targetIn, elbowDeg, agg, out error);
                        // A moved tap is named in the warnings, so the user knows the tap is not
                        // at the picked point.
                        string tapWords = shiftText.Length > 0 ? "the tap (moved " + shiftText + " along the main toward the diffuser)" : "the tap";
                        if (!routed)
                        {
                            // Both failures go into the error, the rigid reason first.
                            error = $"the rigid runout could not be built ({rigidWhy}), and the {elbowDeg} degree elbow route also failed: {error}";
                        }
                        else if (trace.FitResult == "Success")
                        {
                            // A "Success" fit result is reported as a warning, since the runout
                            // differs from the rigid plan.
                            agg?.Warnings.Add($"Terminal {tid}: the rigid runout could not be built ({rigidWhy}); {tapWords}, a {elbowDeg} degree elbow and Revit's fit connected it instead. Review the runout.");
                        }
                        else
                        {
                            string fitHead = $"Terminal {tid}: {FitFailHead}";
                            if (agg != null)
                            {
                                // The loop runs backwards so `RemoveAt` does not shift indexes yet
                                // to be checked; only fit-failure warnings added by this drop are
                                // removed, and the one combined warning below replaces them.
                                for (int k = agg.Warnings.Count - 1; k >= fitWarnMark; k--)
                                {
                                    if (agg.Warnings[k].StartsWith(fitHead, StringComparison.Ordinal))
                                    {
                                        agg.Warnings.RemoveAt(k);
                                    }
                                }
                            }
                            agg?.Warnings.Add($"Terminal {tid}: the rigid runout could not be built ({rigidWhy}); {tapWords} and a {elbowDeg} degree elbow were placed for you to finish. Revit could not fill the offset because {FitResultWords(trace.FitResult)}.");
                        }
                    }
                }
            }

            // On failure the message gets extra context: who holds the neck (unless the error
            // already says so) and any flex note moved out of the warnings.
            if (!routed)
            {
                if (neckOwnerBefore != 0L)
                {
                    if ((error ?? "").IndexOf(NeckTakenForFit, StringComparison.Ordinal) < 0)
                    {
                        // A Revit "Connector is connected" error is rewritten to name the runout
                        // holding the neck.
                        if ((error ?? "").IndexOf("Connector is connected", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            error = RevitMessage(error).TrimEnd('.') + ". The diffuser neck is already connected to " + neckHeldBefore + "; delete or disconnect that runout, or pick another diffuser.";
                        }
                        else
                        {
                            error = RevitMessage(error).TrimEnd() + " (The diffuser neck is still connected to " + neckHeldBefore + ".)";
                        }
                    }
                }
                if (flexNote.Length > 0)
                {
                    error = RevitMessage(error).TrimEnd() + flexNote;
                }
                return false;
            }

            // A tap shift is reported for routes not starting with "offset-"; in the elbow
            // fallback the shift is already named in that route's warning.
            if (shiftText.Length > 0 && !trace.Route.StartsWith("offset-", StringComparison.Ordinal))
            {
                agg?.Warnings.Add(string.Concat($"Terminal {tid}: the tap moved {shiftText} along the main to line up with the diffuser",
                                                alignNote.Length > 0 ? ", as far as the end of the main allows." : "."));
            }

            if (clash != null)
            {
                // Only parts created after `createdMark` belong to this drop; with no aggregate
                // the list is empty and the check is skipped.
                List<ElementId> newParts = (agg?.CreatedPartIds ?? new List<ElementId>()).Skip(createdMark).ToList();
                string postClash;
                if (newParts.Count > 0 && clash.PartsClash(newParts, bufferFt, ignore, out postClash))
                {
                    // A clash with the same text as the flex clash or the kept straight clash was
                    // already warned about, so it is only traced.
                    if (!string.Equals(postClash, flexClash, StringComparison.Ordinal) && !string.Equals(postClash, keptClash, StringComparison.Ordinal))
                    {
                        agg?.Warnings.Add($"Terminal {tid}: runout still clashes {postClash}; review and adjust.");
                    }
                    trace.PostClash = postClash;
                }
            }

            // ---- tidy the straights; kept as built if the tidy would open a joint ----
            try
            {
                // This drop's parts that still exist as fabrication parts are the only ones handed
                // to the length optimizer.
                List<ElementId> mine = (agg?.CreatedPartIds ?? new List<ElementId>())
                    .Skip(createdMark)
                    .Where(id => _doc.GetElement(id) is FabricationPart)
                    .ToList();
                var ownSet = new HashSet<ElementId>(mine);
                // Tidying only runs when at least one of those parts is a straight.
                if (mine.Any(id => _doc.GetElement(id) is FabricationPart fp && fp.IsAStraight()))
                {
                    // Open ends are counted before and after, and the tidy is kept only if it
                    // opens no new joints.
                    int openBefore = OpenEnds(mine);
                    // The tidy runs in a sub-transaction, so it can be undone without touching the
                    // rest of the drop.
                    using (SubTransaction sub = new SubTransaction(_doc))
                    {
                        bool started = sub.Start() == TransactionStatus.Started;
                        // Ids above the newest of this drop's parts are treated as parts the
                        // optimizer added; the open-end count after the tidy includes them.
                        long newestOwn = mine.Max(id => id.IntegerValueCompat());
                        ISet<ElementId> optimized = FabricationPart.OptimizeLengths(_doc, ownSet);
                        _doc.Regenerate();
                        List<ElementId> added = (optimized ?? new HashSet<ElementId>())
                            .Where(id => id.IntegerValueCompat() > newestOwn)
                            .ToList();
                        int openAfter = OpenEnds(mine.Concat(added));
                        // More open ends after the tidy means a joint was opened, so the
                        // sub-transaction is rolled back when it started.
                        if (started && openAfter > openBefore)
                        {
                            sub.RollBack();
                            trace.Optimize = $"kept as built: the tidy would have opened {openAfter - openBefore} joint(s)";
                            // The short-straights warning is skipped when the rigid trace already
                            // has a note in `RigidShort`.
                            if (trace.RigidShort.Length == 0)
                            {
                                agg?.Warnings.Add($"Terminal {tid}: straight lengths were kept as built because tidying them would have opened {openAfter - openBefore} joint(s); check for short straights.");
                            }
                        }
                        else
                        {
                            if (started)
                            {
                                sub.Commit();
                            }
                            if (agg != null)
                            {
                                // New pieces from the tidy join the created list, without
                                // duplicates, so the caller sees every part this drop made.
                                foreach (ElementId id in added)
                                {
                                    if (!agg.CreatedPartIds.Contains(id))
                                    {
                                        agg.CreatedPartIds.Add(id);
                                    }
                                }
                            }
                            trace.Optimize = "ok";
                        }
                    }
                }
                else
                {
                    trace.Optimize = "no straight to tidy";
                }
            }
            catch (Exception oex) when (!(oex is Autodesk.Revit.Exceptions.RegenerationFailedException))
            {
                // A failed tidy is only traced; the runout itself is already built, so the drop
                // still succeeds.
                trace.Optimize = oex.Message;
            }

            // ---- the neck held a runout before the drop: report who holds it now ----
            if (neckOwnerBefore != 0L)
            {
                try
                {
                    // The neck connector is fetched again by id, since the drop may have replaced
                    // the terminal's connectors.
                    Connector neckNow = ConnectorHelper.GetConnectors(_doc.GetElement(terminal.Id), true)
                                                       .FirstOrDefault(c => c.Id == termConnId);
                    HashSet<long> nowOwners = neckNow == null ? null : PhysicalRefOwners(neckNow);
                    // A missing connector or unreadable owners leaves the outcome unknown, and a
                    // neck warning asks for review.
                    if (nowOwners == null)
                    {
                        trace.NeckOutcome = "could not be read after the drop";
                        trace.NeckWarning = $"Terminal {tid}: the diffuser neck was connected to {neckHeldBefore} before this drop, and its connection could not be read afterwards. Review the neck.";
                    }
                    else
                    {
                        // `stillHeld` means any part that held the neck before still holds it;
                        // `newJoined` means some holder now was not there before.
                        bool stillHeld = nowOwners.Overlaps(heldBefore);
                        bool newJoined = nowOwners.Any(o => !heldBefore.Contains(o));
                        // Old holders gone and a new one present is read as the new runout taking
                        // over the neck.
                        if (!stillHeld && newJoined)
                        {
                            trace.NeckOutcome = "taken over by the new runout";
                            trace.NeckWarning = TakeoverNotice(tid, neckOwnerBeforeEl, neckHeldBefore, terminal.Id.IntegerValueCompat(), tap.Id, mainId, targetIn);
                        }
                        else if (stillHeld && !newJoined)
                        {
                            // Old holders remain and nothing new joined, so the new runout ends
                            // short of the neck.
                            trace.NeckOutcome = "still held; the new runout is not joined to it";
                            trace.NeckWarning = $"Terminal {tid}: the diffuser neck is still connected to {neckHeldBefore} and the new runout is not joined to it. Review both runouts.";
                        }
                        else if (!stillHeld && !newJoined)
                        {
                            // Neither old nor new holds the neck, so it is left open.
                            trace.NeckOutcome = "open: neither runout is joined to it";
                            trace.NeckWarning = $"Terminal {tid}: the diffuser neck was connected to {neckHeldBefore} and is now open; the new runout is not joined to it either. Review both runouts.";
                        }
                        else
                        {
                            // Both old and new holders hold the neck; this outcome gets no
                            // warning.
                            trace.NeckOutcome = "joined to both";
                        }
                    }
                }
                catch (Exception kex) when (!(kex is Autodesk.Revit.Exceptions.RegenerationFailedException))
                {
                    trace.NeckOutcome = "could not be read: " + kex.Message;
                }
            }
            // Reached only when the drop was routed; warnings and neck notes may still ask for
            // review.
            return true;
        }
    }
}
