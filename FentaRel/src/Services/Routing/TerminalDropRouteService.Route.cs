/*
 * Places the fabrication parts of a terminal drop: a tap tried on a host connector, straights that
 * continue from a connector, and an elbow on the tap outlet that is turned toward the diffuser
 * before Revit's StretchAndFit fills the rest of the gap. Every method works on the shared
 * document `_doc`. Parts are created through CreateSized, then aligned or placed, then
 * `_doc.Regenerate()` is called, and connectors are read again by their ids through ConnRefresh
 * before the next step. Hard failures return false with a message in `error`. Softer problems go
 * into the RouteResult's Warnings, and each created part id goes into CreatedPartIds as soon as
 * the part exists. Tap placement and tap face choice try each option inside a SubTransaction that
 * is rolled back when the option is rejected or was only a trial.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Fabrication;
using Autodesk.Revit.Exceptions;
using FentaRel.Helpers;
using FentaRel.Models;

namespace FentaRel.Services.Routing
{
    public sealed partial class TerminalDropRouteService
    {
        /// <summary>
        /// Angle to rotate the free end about the tap axis, in radians, so that
        /// its direction, seen in the plane normal to the axis, points along
        /// <paramref name="wantDir"/>. Positive is counter-clockwise about the
        /// axis. 0 when there is nothing to aim.
        /// </summary>
        private static double AimAngleToDir(Connector free, XYZ axis, XYZ wantDir)
        {
            // A null input or a zero-length axis gives 0, which callers treat as no rotation.
            if (free == null || axis == null || wantDir == null || axis.IsZeroLength()) return 0;
            XYZ a = axis.Normalize();
            // Both directions are projected onto the plane normal to the axis, so only their turn
            // about the axis counts. A direction parallel to the axis projects to almost nothing
            // and returns 0 on the next check.
            XYZ cur = ProjectToPlane(SafeOutward(free), a);
            XYZ want = ProjectToPlane(wantDir, a);
            if (cur == null || want == null || cur.GetLength() < 1e-9 || want.GetLength() < 1e-9) return 0;
            cur = cur.Normalize();
            want = want.Normalize();
            // The sine comes from the axis dotted with the cross product and the cosine from the
            // dot product, so Atan2 gives a signed angle in (-π, π]. For example, with axis Z, cur
            // X and want Y, the cross product is Z, so the sine is 1, the cosine is 0, and the
            // result is π/2, counter-clockwise. Clamp keeps rounding from pushing the cosine past
            // ±1.
            return Math.Atan2(a.DotProduct(cur.CrossProduct(want)), Clamp(cur.DotProduct(want), -1, 1));
        }

        /// <summary>
        /// The order is fixed: create the straight at sizeIn, align its first end onto `from`, cut
        /// it to lengthFt, check that the far end landed at the planned point, then couple it. On
        /// success `far` is the straight's open end, read after the last regeneration.
        /// </summary>
        private bool PlaceStraightFrom(FabricationService svc, Options opt, ElementId levelId, long tid,
            Connector from, double lengthFt, double sizeIn, RouteResult agg, out Connector far, out string error)
        {
            far = null;
            error = "";

            string[] names;
            int total, matched;
            // The names, total and matched counts only feed the message shown when no round
            // straight button is found.
            FabricationServiceButton btn = ResolveOne(svc, opt.StraightItemIndex, opt.StraightButtonName,
                StraightNameTokens, StraightNegativeTokens, out names, out total, out matched);
            if (btn == null)
            {
                error = NoButtonMessage("round straight", svc, null, names, total, matched);
                return false;
            }

            string btnName = SafeName(btn);
            FabricationPart straight;
            string site;
            try
            {
                // Any exception other than RegenerationFailedException becomes an error message. A
                // regeneration failure is not caught here and goes up to the caller.
                straight = CreateSized(btn, sizeIn, levelId, out site);
            }
            catch (Exception ex) when (!(ex is RegenerationFailedException))
            {
                error = "straight '" + btnName + "' could not be created: " + ex.Message;
                return false;
            }
            if (straight == null) { error = "straight '" + btnName + "' could not be created"; return false; }
            // The id is recorded before any later step can fail, so the caller learns of the part
            // even when this method returns false.
            if (agg != null) agg.CreatedPartIds.Add(straight.Id);
            SizeToRun(straight, sizeIn);

            List<Connector> ends = ConnectorHelper.GetEndConnectors(straight);
            if (ends.Count != 2) { error = "straight '" + btnName + "' does not have two ends"; return false; }
            // The end ids are kept because both ends are fetched again through ConnRefresh after
            // every alignment and regeneration.
            int idA = ends[0].Id, idB = ends[1].Id;
            // The origin and outward direction of `from` are captured before anything moves;
            // together they define the planned far end.
            XYZ from0 = SafeOrigin(from), out0 = SafeOutward(from);

            // Align the straight's first end to the connector it continues from,
            // then set how long it should be.
            try
            {
                // The straight's first end is aligned onto `from` with rotation 0.
                if (!FabricationPart.AlignPartByConnectors(_doc, ConnRefresh(straight, idA), from, 0))
                {
                    error = "straight '" + btnName + "' could not be aligned"; return false;
                }
            }
            catch (Exception ex) when (!(ex is RegenerationFailedException))
            {
                error = "straight '" + btnName + "' could not be aligned: " + ex.Message; return false;
            }
            // Regeneration comes before the length is set so that the cut works from the aligned
            // geometry.
            _doc.Regenerate();

            string how, hint;
            if (!TrySetStraightLength(straight, ConnRefresh(straight, idA), ConnRefresh(straight, idB),
                from, lengthFt, out how, out hint))
            {
                error = string.Format(CultureInfo.InvariantCulture,
                    "straight '{0}' could not be cut to {1:0.##} in: {2}", btnName, lengthFt * 12.0, hint);
                return false;
            }
            // When the length could only be written as a Length dimension value, the part still
            // succeeds, but the user is warned how to return it to Auto.
            if (how == "length-dimension" && agg != null)
                agg.Warnings.Add("Terminal " + tid + ": straight '" + btnName
                    + "' length was written as a Value into its Length dimension; Edit Part then OK on it puts Length back on Auto.");

            // The far end has to sit where the run was planned to end.
            XYZ endPos = SafeOrigin(ConnRefresh(straight, idB));
            // Worked example: `from` at the origin, outward along +X and a 2 ft length give a
            // planned end of (2,0,0). An end farther than RigidJoinTolFt from that point fails,
            // and the gap is reported in inches, or as NaN when the end cannot be read.
            if (endPos == null || from0 == null || endPos.DistanceTo(from0 + out0 * lengthFt) > RigidJoinTolFt)
            {
                error = string.Format(CultureInfo.InvariantCulture,
                    "straight '{0}' ended {1:0.##} in from its planned end", btnName,
                    endPos == null ? double.NaN : endPos.DistanceTo(from0 + out0 * lengthFt) * 12.0);
                return false;
            }

            string coupleWhy;
            // Coupling happens only after the length and position checks have passed, so a
            // misplaced straight is never joined.
            if (!TryConnect(ConnRefresh(straight, idA), from, out coupleWhy))
            {
                error = "straight '" + btnName + "' did not couple: " + coupleWhy;
                return false;
            }
            _doc.Regenerate();

            // A null far end after the final regeneration makes the method return false with an
            // empty error.
            far = ConnRefresh(straight, idB);
            return far != null;
        }

        /// <summary>Describe the rigid layout decision in one line, in inches.</summary>
        private static string DescribeRigidPlan(TerminalDropRoutePolicy.RigidPlan p,
            TerminalDropRoutePolicy.ElbowShape s45, TerminalDropRoutePolicy.ElbowShape s90)
        {
            // A null plan gives an empty string. Each elbow shape is shown as along x across in
            // inches, or as "none" when it is not valid.
            if (p == null) return "";
            string elbows = string.Format(CultureInfo.InvariantCulture,
                "45 takeoff {0} / 90 takeoff {1}",
                s45.Valid ? string.Format(CultureInfo.InvariantCulture, "{0:0.#} x {1:0.#} in", s45.AlongFt * 12.0, s45.AcrossFt * 12.0) : "none",
                s90.Valid ? string.Format(CultureInfo.InvariantCulture, "{0:0.#} x {1:0.#} in", s90.AlongFt * 12.0, s90.AcrossFt * 12.0) : "none");
            // An infeasible plan reports its reason. Otherwise the legs, which are held in feet,
            // are listed in inches: a 1.5 ft leg prints as 18.
            if (!p.Feasible) return "not laid out: " + p.Reason + " (" + elbows + ")";
            return string.Format(CultureInfo.InvariantCulture, "{0}: straights {1} in ({2})",
                p.Shape,
                string.Join(" / ", p.Legs.Select((double l) => (l * 12.0).ToString("0.##", CultureInfo.InvariantCulture))),
                elbows);
        }

        /// <summary>
        /// Places one elbow on the tap outlet, sizes it to the run, aligns it, and turns it to face
        /// the terminal. It then checks that the inlet joined the outlet, that the elbow's free end
        /// is open and that the diffuser neck is free, before calling StretchAndFit to the terminal
        /// connector. A fit result other than Success still returns true with a warning. False
        /// means a hard stop described in `error`.
        /// </summary>
        private bool RouteWithStretchAndFit(FabricationService svc, Options opt, ElementId levelId, long tid,
            FabricationPart tap, Connector outlet, Connector termConn, double targetSizeIn,
            int elbowDegrees, RouteResult agg, out string error)
        {
            error = "";
            DropTrace t = _trace;

            DropLog log = _log;
            string[] names;
            int total, matched;
            // Only 90 selects the 90-degree name tokens; any other value of elbowDegrees searches
            // with the 45-degree tokens.
            FabricationServiceButton btn = ResolveOne(svc, opt.ElbowItemIndex, opt.ElbowButtonName,
                elbowDegrees == 90 ? Elbow90NameTokens : Elbow45NameTokens,
                ElbowNegativeTokens, out names, out total, out matched);
            if (btn == null)
            {
                error = NoButtonMessage(elbowDegrees + " degree round elbow", svc, null, names, total, matched);
                // The service palette is logged so that the missing button can be checked against
                // what the service offers.
                log?.Palette(svc);
                return false;
            }
            string elbowName = SafeName(btn);
            if (t != null) t.ElbowButton = elbowName;

            FabricationPart elbow;
            string site;
            try
            {
                elbow = CreateSized(btn, targetSizeIn, levelId, out site);
            }
            catch (Exception ex) when (!(ex is RegenerationFailedException))
            {
                error = "elbow '" + elbowName + "' Create failed: " + ex.Message;
                return false;
            }
            if (elbow == null) { error = "elbow '" + elbowName + "' Create returned null."; return false; }
            if (agg != null) agg.CreatedPartIds.Add(elbow.Id);
            if (t != null) t.ElbowCreate = site;

            List<Connector> eends = ConnectorHelper.GetEndConnectors(elbow);
            if (eends.Count < 2) { error = "Elbow has fewer than 2 connectors."; return false; }
            // The inlet is the end nearest the tap outlet, and the outlet is any end with a
            // different id. If no such end is found, the second end is used.
            Connector elbInlet = ConnectorHelper.NearestConnector(eends, outlet.Origin);
            Connector elbOutlet = eends.FirstOrDefault(c => c.Id != elbInlet.Id);
            if (elbOutlet == null) elbOutlet = eends[1];
            int elbInletId = elbInlet.Id, elbOutId = elbOutlet.Id;
            int outletId = outlet.Id;

            // Bring the elbow's inlet to the run size. When the size is refused
            // the elbow stays and the reason is reported.
            double eSize = ConnSizeInches(elbInlet);
            // The elbow is resized only when its inlet differs from the run size by more than
            // SizeTolIn.
            if (Math.Abs(eSize - targetSizeIn) > SizeTolIn)
            {
                // A refused size does not stop the route. The elbow stays, eSize is read back, and
                // the size actually kept is reported in a warning and in later coupling messages.
                bool sized = TrySetPartSize(elbow, elbInlet, targetSizeIn,
                    () => ConnSizeInches(ConnRefresh(elbow, elbInletId)), out string _, out string sizeReject);
                eSize = ConnSizeInches(ConnRefresh(elbow, elbInletId) ?? elbInlet);
                if (!sized && agg != null)
                    agg.Warnings.Add("Terminal " + tid + ": elbow '" + elbowName + "' stayed at "
                        + eSize.ToString("0.##") + " in (wanted " + targetSizeIn.ToString("0.##") + " in): "
                        + sizeReject + ". " + SizeRemedy);
            }

            string how;
            // The first alignment uses rotation 0; the rotation trials below start from this pose.
            if (!TryAlignElbow(elbow, ConnRefresh(elbow, elbInletId) ?? elbInlet, outlet, 0, out how))
            { error = "elbow align failed: " + how; return false; }

            XYZ out0 = SafeOutward(outlet);
            XYZ faceHost = termConn.Origin;
            // The aim score of the elbow's free end toward the terminal connector is NaN when it
            // cannot be measured. GOOD is the score that ends the search.
            double aim = MeasureAimQuality(ConnRefresh(elbow, elbOutId), out0, faceHost, null);
            double bestAngle = 0, angleNow = 0;
            // Turn the elbow about the tap outlet so its free end faces the
            // terminal. Off a non-round outlet only quarter turns are used.
            double elbowAxisShift = ElbowAimAngle(ConnRefresh(elbow, elbOutId), out0, faceHost);
            // On a rectangular or oval outlet the turn is snapped to a quarter turn.
            if (SafeShape(outlet) != ConnectorProfileType.Round) elbowAxisShift = SnapToQuarterTurn(elbowAxisShift);

            // Both ways round are tried; the better-aimed one is kept, and the
            // elbow is re-aligned to it when the last trial left it elsewhere.
            if (Math.Abs(elbowAxisShift) > 0.0001)
            {
                // Trials run only when the unrotated aim is unknown or below GOOD; an already good
                // aim keeps rotation 0.
                if (double.IsNaN(aim) || aim < GOOD)
                {
                    // A rotation that Revit rejects is logged as a warning and skipped. A trial
                    // replaces the best only when it scores strictly higher, and the loop stops
                    // early once the aim reaches GOOD.
                    foreach (double ang in new[] { elbowAxisShift, -elbowAxisShift })
                    {
                        string rotWhy;
                        if (!TryAlignElbow(elbow, ConnRefresh(elbow, elbInletId) ?? elbInlet, outlet, ang, out rotWhy))
                        {
                            if (agg != null) agg.Warnings.Add("Terminal " + tid + ": elbow rotation " + Deg(ang) + " rejected: " + rotWhy);
                            continue;
                        }
                        // angleNow records where the last successful trial left the elbow, because
                        // each trial re-aligns it.
                        angleNow = ang;
                        double a = MeasureAimQuality(ConnRefresh(elbow, elbOutId), out0, faceHost, null);
                        if (!double.IsNaN(a) && (double.IsNaN(aim) || a > aim))
                        {
                            aim = a;
                            bestAngle = ang;
                        }
                        if (!double.IsNaN(aim) && aim >= GOOD) break;
                    }
                    // Worked example: with a shift of 30°, +30° scores 0.6 and -30° scores 0.4.
                    // bestAngle is then +30° while angleNow is -30°, so the elbow is re-aligned to
                    // +30°. If neither trial beats the starting aim, bestAngle stays 0 and the
                    // elbow goes back to 0.
                    if (Math.Abs(angleNow - bestAngle) > 1e-9)
                    {
                        string realignWhy;
                        if (!TryAlignElbow(elbow, ConnRefresh(elbow, elbInletId) ?? elbInlet, outlet, bestAngle, out realignWhy))
                        { error = "elbow re-align failed: " + realignWhy; return false; }
                    }
                }
            }

            if (t != null)
            {
                t.ElbowRot = Deg(bestAngle);
                t.ElbowAim = double.IsNaN(aim) ? "n/a" : aim.ToString("0.00", CultureInfo.InvariantCulture);
            }

            // An aim below 0.5 only raises a warning; the fit is still attempted.
            if (!double.IsNaN(aim) && aim < 0.5)
            {
                if (agg != null)
                    agg.Warnings.Add("Terminal " + tid
                        + ": elbow free end is not facing the terminal (aim "
                        + aim.ToString("0.00")
                        + "); the fit may loop or fail.");
            }

            string tapElbow;
            // A failed coupling is only a warning here. The join check after regeneration decides
            // whether the route can go on.
            bool tapsOut = TryConnect(ConnRefresh(elbow, elbInletId) ?? elbInlet, outlet, out tapElbow);
            if (!tapsOut && agg != null)
                agg.Warnings.Add("Terminal " + tid + ": elbow did not couple to the tap outlet (" + tapElbow + "); "
                    + "outlet " + ConnSizeInches(outlet).ToString("0.##") + " in, elbow "
                    + eSize.ToString("0.##") + " in.");
            _doc.Regenerate();

            // Both parts are fetched again after regeneration; if the lookup fails, the objects
            // already held are used.
            FabricationPart elbowLive = _doc.GetElement(elbow.Id) as FabricationPart ?? elbow;
            FabricationPart tapLive = _doc.GetElement(tap.Id) as FabricationPart ?? tap;

            // Joined state is read from the regenerated elements.
            Connector elbInletNow = ConnRefresh(elbowLive, elbInletId);
            Connector tapOutNow = ConnRefresh(tapLive, outletId) ?? outlet;

            // Only a definite false stops the route. Null, meaning Revit would not say, lets the
            // fit be tried.
            bool? joined = JoinedToOutlet(elbInletNow, tapOutNow);
            if (joined == false)
            {
                error = "the elbow did not join the tap outlet, so Revit cannot fill the offset from it."
                    + " Check that the elbow in this service fits the tap outlet, or draw this runout by hand.";
                return false;
            }

            Connector elbOutNow = ConnRefresh(elbowLive, elbOutId);
            if (elbOutNow == null)
            {
                error = "the elbow's open end could not be read after it was placed, so Revit cannot fill the"
                    + " offset from it. Try the drop again, or draw this runout by hand.";
                return false;
            }

            // The fill needs a free end on the elbow.
            if (SafeIsConnected(elbOutNow))
            {
                error = "the elbow's open end is already connected to " + PartnerName(elbOutNow)
                    + ", so Revit cannot fill the offset from it. Move that part clear of the elbow,"
                    + " or draw this runout by hand.";
                return false;
            }

            Connector termJoin = termConn;
            try
            {
                // The terminal connector is read again from its owner so that its connected state
                // is current. Any error keeps the original connector.
                termJoin = ConnectorHelper.GetConnectors(_doc.GetElement(termConn.Owner.Id), true)
                    .FirstOrDefault(c => c.Id == termConn.Id) ?? termConn;
            }
            catch (Exception ex) when (!(ex is RegenerationFailedException)) { termJoin = termConn; }
            // A diffuser neck that already holds a runout cannot take another.
            if (SafeIsConnected(termJoin))
            {
                error = NeckTakenForFit + PartnerName(termJoin)
                    + ", so Revit cannot fill the offset to it."
                    + " Delete or disconnect that runout, or pick another diffuser.";
                return false;
            }

            // Stretch and fit from the elbow's free end to the diffuser.
            FabricationPartFitResult fitResult;
            try
            {
                // The route end is built from the connector passed in, not the re-read one.
                FabricationPartRouteEnd routeEnd = FabricationPartRouteEnd.CreateFromConnector(termConn);
                fitResult = FabricationPart.StretchAndFit(_doc, elbOutNow, routeEnd,
                    out ISet<ElementId> createdIds);
                // Parts that the fit created are added to CreatedPartIds even when the fit result
                // is not Success.
                if (createdIds != null && agg != null)
                    foreach (ElementId eid in createdIds)
                        agg.CreatedPartIds.Add(eid);
            }
            catch (Exception ex) when (!(ex is RegenerationFailedException))
            {
                // Revit's message is cleaned by RevitMessage and added only when something is
                // left.
                string rv = RevitMessage(ex.Message);
                error = "Revit could not fill the offset from the elbow to the diffuser."
                    + (rv.Length > 0 ? " Revit said: " + rv : "");
                return false;
            }
            if (t != null) t.FitResult = fitResult.ToString();
            // A fit that did not succeed leaves the tap and elbow in place and returns true, with
            // a warning that names the reason in words.
            if (fitResult != FabricationPartFitResult.Success && agg != null)
                agg.Warnings.Add("Terminal " + tid + ": " + FitFailHead
                    + FitResultWords(fitResult.ToString())
                    + ". The tap and elbow were placed; finish the run by hand.");
            return true;
        }

        /// <summary>Revit's fit result, as words for a runout report.</summary>
        private static string FitResultWords(string fitName)
        {
            // A null name is treated as empty, which gives "the fit gave no result". An unknown
            // name is quoted as it stands.
            switch (fitName ?? "")
            {
                case "Success": return "the fit worked";
                case "Unsupported": return "the fill does not support this kind of route";
                case "OffsetRequired": return "it needs an offset fitting or straight that the service does not have";
                case "IncompatibleConnection": return "the ends do not match and the service has no coupling that joins them";
                case "SizeMismatch": return "the fitting ends are different sizes";
                case "ShapeMismatch": return "the fitting ends are different shapes";
                case "BadDimensions": return "the sizes it needs cannot be fabricated";
                case "DimensionLocked": return "it would have to change a locked or product list dimension";
                case "MisalignedEnds": return "the fitting ends do not line up";
                case "IncompatibleGeometry": return "the parts in the service cannot take the shape this offset needs";
                default: return fitName != null && fitName.Length > 0 ? "the fit returned " + fitName : "the fit gave no result";
            }
        }

        /// <summary>True when the elbow is joined to the tap's outlet, false when
        /// it isn't, and null when Revit will not say either way.</summary>
        private static bool? JoinedToOutlet(Connector inlet, Connector outlet)
        {
            // A missing connector on either side means the answer is unknown, so null is returned.
            if (inlet == null || outlet == null) return null;
            try
            {
                // A direct join is true. An inlet with no connection at all is false without
                // looking further.
                if (inlet.IsConnectedTo(outlet)) return true;
                if (!inlet.IsConnected) return false;
                // Or through one fabrication part between them, such as a coupling.
                long hostOwner = ElementIdCompat.IntegerValueCompat(inlet.Owner.Id);
                foreach (Connector partner in inlet.AllRefs)
                {
                    if (partner?.Owner == null || partner.Owner is MEPSystem) continue;
                    if ((partner.ConnectorType & ConnectorType.Physical) == 0) continue;
                    if (ElementIdCompat.IntegerValueCompat(partner.Owner.Id) == hostOwner) continue;
                    if (!(partner.Owner is FabricationPart fp)) continue;
                    foreach (Connector c in ConnectorHelper.GetConnectors(fp, true))
                    {
                        if (c.Id == partner.Id) continue;
                        if (c.IsConnectedTo(outlet)) return true;
                    }
                }
                // No path was found through a single intervening part, so the elbow counts as not
                // joined.
                return false;
            }
            catch { return null; }
        }

        /// <summary>True when some other part already holds a connector. Safe to ask of anything.</summary>
        private static bool SafeIsConnected(Connector c)
        {
            // A null connector and a failed read both count as not connected.
            try { return c != null && c.IsConnected; }
            catch { return false; }
        }

        /// <summary>
        /// The name of whatever element a connector is attached to, for a message
        /// that has to point somewhere; "another part" when it cannot be read.
        /// </summary>
        private static string PartnerName(Connector c)
        {
            // Any exception while reading or describing the connected element gives the fallback
            // text.
            try { return DescribeNeckHolder(NeckRef(c)?.Owner); }
            catch { return "another part"; }
        }

        /// <summary>
        /// Place the part as a tap on the host connector. Each of its connectors
        /// is offered in turn, each attempt in its own subtransaction that is
        /// rolled back when Revit rejects it. Returns the id of the connector
        /// that was taken.
        /// </summary>
        private bool TryPlaceAsTap(FabricationPart tap, Func<Connector> host, double distance,
            double axisRotation, out int viaConnectorId, out string error)
        {
            error = "";
            viaConnectorId = -1;

            List<Connector> eligible = ConnectorHelper.GetEndConnectors(tap);
            // When the part reports no end connectors, all of its connectors are offered instead.
            if (eligible.Count == 0) eligible = ConnectorHelper.GetConnectors(tap, true);

            var rejected = new List<string>();
            // The ids are listed up front because each attempt fetches the part from the document
            // again and looks the connector up by id.
            foreach (int cid in eligible.Select(c => c.Id).ToList())
            {
                using (var sub = new SubTransaction(_doc))
                {
                    // If the subtransaction could not start, the attempt still runs, but there is
                    // nothing to commit or roll back.
                    bool owns = sub.Start() == TransactionStatus.Started;
                    try
                    {
                        Connector live = ConnectorHelper.GetConnectors(
                                _doc.GetElement(tap.Id) as FabricationPart ?? tap, true)
                            .FirstOrDefault(c => c.Id == cid);
                        if (live == null)
                        {
                            rejected.Add("connector " + cid + " is gone");
                            if (owns) sub.RollBack();
                            continue;
                        }
                        // host() is called on each attempt, so every try gets a freshly read host
                        // connector.
                        FabricationPart.PlaceAsTap(_doc, live, host(), distance, axisRotation, 0);
                        if (owns) sub.Commit();
                        viaConnectorId = cid;
                        // The first connector that Revit accepts wins, in the order the connectors
                        // are listed.
                        return true;
                    }
                    catch (Exception ex) when (!(ex is RegenerationFailedException))
                    {
                        rejected.Add(ex.Message);
                        if (owns && sub.HasStarted() && !sub.HasEnded()) sub.RollBack();
                    }
                }
            }
            // Up to three distinct rejection reasons are joined into the message.
            error = "PlaceAsTap rejected every tap connector: "
                + string.Join(" | ", rejected.Distinct().Take(3));
            return false;
        }

        /// <summary>
        /// Try the tap at four quarter turns about the host, each in a
        /// subtransaction that is rolled back, and return the rotation whose
        /// outlet aims best at the terminal. A rotation that lands the tap on a
        /// face narrower than the tap is counted in <paramref name="measured"/>
        /// and <paramref name="narrowBest"/> but not chosen.
        /// </summary>
        private double ChooseTapFace(FabricationServiceButton btn, double sizeIn, ElementId levelId,
            Func<Connector> host, double distance, XYZ axis, XYZ termOrigin,
            out string trials, out int measured, out int fitting, out double narrowBest)
        {
            trials = "";
            measured = 0; fitting = 0; narrowBest = double.NegativeInfinity;
            // With nothing to measure against, rotation 0 is returned and the counters stay at
            // zero.
            if (btn == null || axis == null || axis.IsZeroLength() || termOrigin == null) return 0;
            XYZ axisDir = axis.Normalize();
            var log = new List<string>();
            double best = 0;
            double bestScore = double.NegativeInfinity;
            // The four angles are 0, 90, 180 and 270 degrees about the host.
            foreach (double ang in new[] { 0.0, Math.PI / 2, Math.PI, 3 * Math.PI / 2 })
            {
                double s = double.NaN;
                string why = "";
                using (var sub = new SubTransaction(_doc))
                {
                    // If any subtransaction fails to start, all trials are abandoned and 0 is
                    // returned, with only this message in trials.
                    if (sub.Start() != TransactionStatus.Started)
                    {
                        trials = "face trials unavailable"; return 0;
                    }
                    try
                    {
                        // The trial tap is created inside the subtransaction, so the rollback
                        // removes it along with its placement.
                        FabricationPart trial = CreateSized(btn, sizeIn, levelId, out _);
                        bool isTap = false;
                        try { isTap = trial != null && trial.IsATap(); }
                        catch (Exception inner) when (!(inner is RegenerationFailedException)) { }
                        if (!isTap) { why = "not a tap"; }
                        else if (!TryPlaceAsTap(trial, host, distance, ang, out _, out string placeWhy))
                        { why = placeWhy.Replace("PlaceAsTap rejected every tap connector: ", ""); }
                        else
                        {
                            // Regeneration comes before the outlet is read, so the score reflects
                            // the placed trial.
                            _doc.Regenerate();
                            Connector hostNow = host();
                            long hostOwner = long.MinValue;
                            try { if (hostNow != null && hostNow.Owner != null) hostOwner = ElementIdCompat.IntegerValueCompat(hostNow.Owner.Id); }
                            catch { }
                            Connector tapOut = GetTapOutletConnector(
                                _doc.GetElement(trial.Id) as FabricationPart, hostOwner, SafeOrigin(hostNow));
                            // The score uses the host axis as the outward reference and the
                            // terminal origin as the target.
                            s = MeasureAimQuality(tapOut, axisDir, termOrigin, null);
                            if (double.IsNaN(s)) { why = "outlet could not be read"; }
                            else
                            {
                                measured++;
                                double face = FaceExtentInches(hostNow, SafeOutward(tapOut));
                                // Worked example: an 8 in tap on a 6 in face fails because 8 > 6 +
                                // SizeTolIn. Its score goes into narrowBest and s becomes NaN, so
                                // it cannot be chosen. A face width that cannot be read (NaN)
                                // counts as fitting.
                                if (!double.IsNaN(face) && sizeIn > face + SizeTolIn)
                                {
                                    narrowBest = Math.Max(narrowBest, s);
                                    why = string.Format(CultureInfo.InvariantCulture,
                                        "{0:0.##} in face is narrower than the {1:0.#} in tap", face, sizeIn);
                                    s = double.NaN;
                                }
                                else
                                {
                                    fitting++;
                                }
                            }
                        }
                    }
                    catch (Exception ex) when (!(ex is RegenerationFailedException)) { why = ex.Message; s = double.NaN; }
                    finally
                    {
                        // Every trial is rolled back, even a good one; only the chosen angle
                        // leaves this method.
                        if (sub.HasStarted() && !sub.HasEnded()) sub.RollBack();
                    }
                }
                log.Add(double.IsNaN(s) ? Deg(ang) + ": " + why
                    : string.Format(CultureInfo.InvariantCulture, "{0}: {1:0.00}", Deg(ang), s));
                // A new angle must beat the best score by more than 1e-3, so ties go to the
                // earlier angle: if 0 and π both score 0.80, 0 is kept.
                if (!double.IsNaN(s) && s > bestScore + 1e-3) { bestScore = s; best = ang; }
            }
            trials = string.Join(" | ", log);
            // When no angle produced a usable score, 0 is returned.
            return double.IsNegativeInfinity(bestScore) ? 0 : best;
        }

        /// <summary>
        /// The width, in inches, of the host mouth that a tap taking off in
        /// <paramref name="outletDir"/> has to fit: the diameter when round, and
        /// the face the outlet runs across when rectangular. NaN when that cannot
        /// be read.
        /// </summary>
        private static double FaceExtentInches(Connector host, XYZ outletDir)
        {
            try
            {
                if (host == null || outletDir == null || outletDir.IsZeroLength()) return double.NaN;
                // A shape that is not round is read by width and height; a round one is read only
                // by its radius.
                bool rect = host.Shape != ConnectorProfileType.Round;
                double width = rect ? host.Width : double.NaN;
                double height = rect ? host.Height : double.NaN;
                double radius = rect ? double.NaN : host.Radius;
                // wideIsY is set when the outlet direction lies within about 45° of the host's X
                // basis (|cos| > 0.7). The policy uses this to pick which side of a rectangle
                // applies.
                bool wideIsY = rect && Math.Abs(outletDir.Normalize().DotProduct(host.CoordinateSystem.BasisX.Normalize())) > 0.7;
                // The policy works in feet; the result is converted to inches. Any read error
                // gives NaN.
                return TerminalDropRoutePolicy.FaceExtentFt(host.Shape.ToString(), width, height, radius,
                    wideIsY) * 12.0;
            }
            catch { return double.NaN; }
        }

        /// <summary>
        /// The host mouth's width x depth in inches, for a message to the user
        /// (not a comparison).
        /// </summary>
        private static string RectSize(Connector c)
        {
            // When the width or height cannot be read, the word "rectangular" is used instead of a
            // size.
            try { return string.Format(CultureInfo.InvariantCulture, "{0:0.#} x {1:0.#} in", c.Width * 12.0, c.Height * 12.0); }
            catch { return "rectangular"; }
        }

        /// <summary>The tap's outlet, found against the host connector it was placed on.</summary>
        private Connector GetTapOutletConnector(FabricationPart tap, Connector hostConn)
        {
            // long.MinValue stands for an unknown host, so no connector owner will match it in the
            // outlet search.
            long hostOwner = long.MinValue;
            try { if (hostConn != null && hostConn.Owner != null) hostOwner = ElementIdCompat.IntegerValueCompat(hostConn.Owner.Id); }
            catch { }
            return GetTapOutletConnector(tap, hostOwner, SafeOrigin(hostConn));
        }

        /// <summary>
        /// The tap's outlet: the end that is not joined to the host element. When
        /// that does not single one out, the end farthest from the host origin.
        /// </summary>
        private Connector GetTapOutletConnector(FabricationPart tap, long hostOwner, XYZ hostOrigin)
        {
            List<Connector> ends = ConnectorHelper.GetEndConnectors(tap);
            if (ends.Count == 0) return null;
            // An end is open when it is unconnected or when none of its references belong to the
            // host element. An end whose state cannot be read also counts as open.
            List<Connector> open = ends.Where(c =>
            {
                try
                {
                    if (!c.IsConnected) return true;
                    foreach (Connector other in c.AllRefs)
                    {
                        if (other.Owner != null && ElementIdCompat.IntegerValueCompat(other.Owner.Id) == hostOwner)
                            return false;
                    }
                    return true;
                }
                catch { return true; }
            }).ToList();
            // A single open end is the outlet. Otherwise the end farthest from the host origin is
            // taken among the open ends, or among all ends when none is open.
            if (open.Count == 1) return open[0];
            return ConnectorHelper.FarthestConnector(open.Count > 0 ? open : ends, hostOrigin);
        }
    }
}
