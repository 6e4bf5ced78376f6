/*
 * Turns a fabrication tap on a main so its outlet faces an HVAC terminal, aligns elbows by their
 * connectors, resolves a level for new parts, picks fabrication service buttons and creates parts
 * from them. AimOutletAtTerminal scores the landed outlet as a dot product and builds candidate
 * turns. Each candidate goes through TrialTurn, which applies it inside a SubTransaction, scores
 * it with MeasureAimQuality and rolls it back. Only the winning turn is then applied for real with
 * RotateConnectedTap and measured again. Button picking flattens the palettes with CollectButtons,
 * scores names with RankButtons, and lets ResolveTapCandidates and ResolveOne put operator
 * overrides ahead of that ranking. The methods that edit _doc or start sub-transactions need a
 * transaction the caller already has open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using FentaRel.Helpers;
using FentaRel.Models;

namespace FentaRel.Services.Routing
{
    /// <summary>
    /// Connects HVAC terminals to a fabrication main. This part aims the tap outlet at the
    /// terminal, aligns elbows, resolves levels and picks the tap buttons of the service.
    /// </summary>
    public sealed partial class TerminalDropRouteService
    {
        // ---------------------------------------------------------------------
        // Aiming a tap. The outlet direction and the direction toward the terminal are
        // compared in the main's transverse plane. A tap on a non-round main is tried
        // in quarter turns, a tap on a round main at the measured angle either way.
        // Every candidate is tried in a rolled-back sub-transaction first; only the
        // best one that beats the landed aim is applied, then measured again.
        // ---------------------------------------------------------------------
        private string AimOutletAtTerminal(FabricationPart tap, Connector hostConn, XYZ termOrigin,
            ConnectorProfileType hostShape, out double baselineQuality, out double finalQuality,
            out double appliedTurn, XYZ wantDir = null)
        {
            // The out values are set first so every early return leaves them defined. NaN tells
            // the caller that no aim was measured, and an appliedTurn of 0 means no turn was kept.
            baselineQuality = double.NaN;
            finalQuality = double.NaN;
            appliedTurn = 0;
            // Every profile other than Round, oval included, is tried only in quarter turns.
            bool quarterSteps = hostShape != ConnectorProfileType.Round;
            try
            {
                if (tap == null || hostConn == null || termOrigin == null)
                    return "aim skipped: missing tap, host or terminal";

                // The host connector's direction serves as the main's axis, and every aim
                // comparison below is made across it.
                XYZ axis = SafeOutward(hostConn);
                if (axis == null || axis.GetLength() < 1e-9)
                    return "aim skipped: host axis undefined";
                axis = axis.Normalize();

                // If the owner is missing or reading it throws, the id stays long.MinValue. The
                // same owner and origin are handed to every outlet lookup, so the trials and the
                // final measurement all read the outlet the same way.
                long hostOwner = long.MinValue;
                try { hostOwner = hostConn.Owner?.Id.IntegerValueCompat() ?? long.MinValue; } catch { }
                XYZ hostOrigin = SafeOrigin(hostConn);
                // Only the id is kept, because the trial and applied turns fetch the element again
                // after regenerations and rollbacks.
                ElementId tapId = tap.Id;

                Connector free = GetTapOutletConnector(tap, hostOwner, hostOrigin);
                XYZ freeOrigin = SafeOrigin(free);
                XYZ freeOut = SafeOutward(free);
                if (freeOrigin == null || freeOut == null) return "aim skipped: outlet geometry undefined";

                XYZ freeAxial = ProjectToPlane(freeOut, axis);
                // A given wantDir replaces the direction from the outlet to the terminal.
                XYZ wantAxial = ProjectToPlane(wantDir ?? termOrigin - freeOrigin, axis);
                if (freeAxial == null || wantAxial == null) return null;
                // If either direction has no component across the axis there is nothing to aim.
                // The method then returns null, meaning no failure, and both qualities stay NaN.
                if (freeAxial.GetLength() < 1e-9 || wantAxial.GetLength() < 1e-9) return null;
                freeAxial = freeAxial.Normalize();
                wantAxial = wantAxial.Normalize();

                // Both vectors are unit length, so this is the cosine of the angle between them: 1
                // means facing the target, 0 a right angle and -1 the opposite way.
                baselineQuality = freeAxial.DotProduct(wantAxial);
                finalQuality = baselineQuality;
                // With an explicit wantDir the bar is much tighter. 0.99996 is about the cosine of
                // half a degree, and even a 1e-7 gain counts.
                double skipAt = wantDir != null ? 0.99996 : GOOD;
                double minGain = wantDir != null ? 1e-7 : 1e-3;
                if (baselineQuality >= skipAt) return null;

                // This is the signed angle from the outlet to the target about the axis. For
                // example, freeAxial (1,0,0), wantAxial (0,1,0) and axis (0,0,1) give a
                // cross-product component of 1 and a cosine of 0, so pick = π/2.
                double pick = Math.Atan2(axis.DotProduct(freeAxial.CrossProduct(wantAxial)),
                    Clamp(freeAxial.DotProduct(wantAxial), -1, 1));
                var candidates = new List<double>();
                // Quarter-step hosts ignore pick. Round hosts try both signs of the measured
                // angle, so the result does not depend on which way the rotation call turns for a
                // positive value. If |pick| is at most 1e-4 there are no candidates and no turn is
                // made.
                if (quarterSteps)
                    candidates.AddRange(new[] { Math.PI / 2, Math.PI, -Math.PI / 2 });
                else if (Math.Abs(pick) > 1e-4) { candidates.Add(pick); candidates.Add(-pick); }

                double angle = 0;
                // A candidate replaces the current best only if it beats it by more than minGain.
                // A turn that merely ties the landed aim is therefore never applied.
                double bestQuality = baselineQuality;
                var rejected = new List<string>();
                foreach (double c in candidates)
                {
                    string err;
                    double q = TrialTurn(tapId, c, hostOwner, hostOrigin, axis, termOrigin, out err, wantDir);
                    // A candidate that could not be measured is recorded with its angle and
                    // reason. The list is reported only if the final aim stays poor.
                    if (!string.IsNullOrEmpty(err)) { rejected.Add($"{Deg(c)}: {err}"); continue; }
                    // Because the comparison is strict, on a tie the earlier candidate wins. For
                    // quarter steps the order is 90°, 180°, then -90°.
                    if (!double.IsNaN(q) && q > bestQuality + minGain) { bestQuality = q; angle = c; }
                }

                string failure = null;
                if (Math.Abs(angle) > 1e-9)
                {
                    // The tap is fetched again because the trials rolled back changes made through
                    // earlier references.
                    var applied = _doc.GetElement(tapId) as FabricationPart;
                    try
                    {
                        // The same trailing 0 argument is passed here as in TrialTurn, so the real
                        // turn repeats the trial that won.
                        FabricationPart.RotateConnectedTap(_doc, applied, angle, 0);
                        _doc.Regenerate();
                        appliedTurn = angle;
                    }
                    catch (Exception ex) when (ex is not RegenerationFailedException)
                    {
                        // A RegenerationFailedException is caught neither here nor by the outer
                        // handler, so it reaches the caller. Any other failure is recorded, and
                        // the outlet is still re-measured below.
                        failure = $"tap turn {Deg(angle)} passed its trial but was rejected when applied: {ex.Message}";
                    }
                    // Re-measure the outlet after the real turn.
                    finalQuality = MeasureAimQuality(GetTapOutletConnector(_doc.GetElement(tapId) as FabricationPart, hostOwner, hostOrigin), axis, termOrigin, wantDir);
                    // A real result more than 0.02 away from the trial is flagged. For example, a
                    // trial reading of 0.98 and a real reading of 0.95 differ by 0.03.
                    if (failure == null && !double.IsNaN(finalQuality) && Math.Abs(finalQuality - bestQuality) > 2e-2)
                        failure = $"tap turned {Deg(angle)} but the outlet reads aim {finalQuality:0.00}, its trial read {bestQuality:0.00}";
                }

                // 0.5 is the cosine of 60°, so the aim counts as poor when the outlet is more than
                // 60° off the target. A NaN reading fails this test and adds no message.
                if (finalQuality < 0.5)
                {
                    string msg = quarterSteps
                        ? $"tap outlet on the {hostShape} main is not facing the terminal (aim {finalQuality:0.00}) and no 90 degree step improves it"
                        : $"tap outlet aim is poor after turning (aim {finalQuality:0.00}, 1.00 = facing the terminal)";
                    failure = failure == null ? msg : failure + "; " + msg;
                }
                // Rejected turns are listed only when they might explain a poor final aim.
                if (rejected.Count > 0 && finalQuality < 0.5)
                    failure = (failure == null ? "" : failure + "; ") + "tap turns rejected: " + string.Join(" | ", rejected);
                // Null means the aim was already good, was improved, or could not be defined. Any
                // text describes a problem, and appliedTurn shows whether a turn was actually
                // kept.
                return failure;
            }
            catch (Exception ex) when (ex is not RegenerationFailedException)
            {
                // Other exceptions become a message, and the out values keep whatever was set
                // before the throw.
                return "tap aiming threw: " + ex.Message;
            }
        }

        // One candidate turn, applied and measured inside a sub-transaction that is always
        // rolled back. An error text names why the turn could not be measured.
        private double TrialTurn(ElementId tapId, double turn, long hostOwner, XYZ hostOrigin,
            XYZ axis, XYZ termOrigin, out string error, XYZ wantDir = null)
        {
            // An empty error means the reading succeeded; the caller tests it with IsNullOrEmpty.
            error = "";
            double q = double.NaN;
            using (var st = new SubTransaction(_doc))
            {
                // If the trial cannot start, the method returns NaN with a reason and nothing in
                // the document changes.
                if (st.Start() != TransactionStatus.Started) { error = "could not start a trial"; return q; }
                try
                {
                    var trial = _doc.GetElement(tapId) as FabricationPart;
                    FabricationPart.RotateConnectedTap(_doc, trial, turn, 0);
                    _doc.Regenerate();
                    // The outlet is measured while the turn is still in effect, before the
                    // rollback in finally.
                    q = MeasureAimQuality(GetTapOutletConnector(trial, hostOwner, hostOrigin), axis, termOrigin, wantDir);
                    if (double.IsNaN(q)) error = "outlet could not be read after the turn";
                }
                catch (Exception ex) when (ex is not RegenerationFailedException)
                {
                    // A RegenerationFailedException passes through this handler, but the finally
                    // block still rolls the trial back.
                    error = ex.Message;
                    q = double.NaN;
                }
                finally { if (st.HasStarted() && !st.HasEnded()) st.RollBack(); }
            }
            // By now the document is back where it was before the trial, whether or not the
            // measurement succeeded.
            return q;
        }

        // How squarely the outlet's own direction faces the terminal (or wantDir), measured in the
        // main's transverse plane. 1.00 = facing it.
        private double MeasureAimQuality(Connector outlet, XYZ axis, XYZ termOrigin, XYZ wantDir = null)
        {
            try
            {
                // NaN is the only signal of failure. TrialTurn turns it into an error text, and
                // AimOutletAtTerminal skips failure checks that depend on it.
                if (outlet == null || axis == null || termOrigin == null) return double.NaN;
                XYZ origin = SafeOrigin(outlet);
                XYZ dir = SafeOutward(outlet);
                if (origin == null || dir == null) return double.NaN;
                XYZ tApp = ProjectToPlane(dir, axis);
                // The direction to the terminal is taken from this outlet's current origin, so
                // after a turn it follows where the outlet has moved.
                XYZ toward = ProjectToPlane(wantDir ?? termOrigin - origin, axis);
                if (tApp == null || toward == null) return double.NaN;
                if (tApp.GetLength() < 1e-9 || toward.GetLength() < 1e-9) return double.NaN;
                return tApp.Normalize().DotProduct(toward.Normalize());
            }
            catch { return double.NaN; }
        }

        // Signed angle about the axis that turns the free end's direction toward the terminal.
        private double ElbowAimAngle(Connector free, XYZ axis, XYZ termOrigin)
        {
            try
            {
                // Any missing input gives 0, which looks the same to the caller as an outlet that
                // is already aimed.
                if (free == null || axis == null || axis.IsZeroLength() || termOrigin == null) return 0;
                XYZ n = axis.Normalize();
                XYZ origin = SafeOrigin(free);
                XYZ dir = SafeOutward(free);
                if (origin == null || dir == null) return 0;
                XYZ from = ProjectToPlane(dir, n);
                XYZ to = ProjectToPlane(termOrigin - origin, n);
                if (from == null || to == null || from.GetLength() < 1e-9 || to.GetLength() < 1e-9) return 0;
                from = from.Normalize();
                to = to.Normalize();
                // The sign comes from the cross product's component along the axis. A positive
                // value means a counterclockwise turn, seen looking back along the axis.
                double sin = n.DotProduct(from.CrossProduct(to));
                double cos = Clamp(from.DotProduct(to), -1, 1);
                // The result lies in (-π, π]. For example, from (1,0,0) to (-1,0,0) gives sine 0
                // and cosine -1, which is π.
                return Math.Atan2(sin, cos);
            }
            catch { return 0; }
        }

        /// <summary>
        /// Aligns the part by its inlet and outlet connectors with the given rotation, then
        /// regenerates. Both steps are reported as false with a reason if they fail, and a
        /// RegenerationFailedException propagates.
        /// </summary>
        private bool TryAlignElbow(FabricationPart elbow, Connector inlet, Connector outlet, double rotation, out string error)
        {
            error = "";
            if (elbow == null || inlet == null || outlet == null)
            {
                error = "missing elbow, inlet or outlet";
                return false;
            }
            try
            {
                if (!FabricationPart.AlignPartByConnectors(_doc, inlet, outlet, rotation))
                {
                    error = "AlignPartByConnectors returned false";
                    return false;
                }
            }
            catch (Exception ex) when (ex is not RegenerationFailedException)
            {
                error = ex.Message;
                return false;
            }
            try
            {
                // Regenerating here makes later connector reads see the aligned geometry.
                _doc.Regenerate();
            }
            catch (Exception ex) when (ex is not RegenerationFailedException)
            {
                error = "regenerate after align: " + ex.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Rounds to the nearest multiple of π/2. For example, 1.2 rad is 0.764 of a quarter turn
        /// and snaps to π/2. At exact halves Math.Round rounds to even, so π/4 snaps to 0 and 3π/4
        /// snaps to π.
        /// </summary>
        private static double SnapToQuarterTurn(double angle) =>
            Math.Round(angle / (Math.PI / 2)) * (Math.PI / 2);

        /// <summary>
        /// This keeps cosines inside [-1, 1] before Atan2. A NaN input fails both comparisons and
        /// comes back unchanged.
        /// </summary>
        private static double Clamp(double v, double lo, double hi)
        {
            if (v < lo) return lo;
            if (v > hi) return hi;
            return v;
        }

        // The first host end the tap point lies ahead of (along the inward direction), with the
        // distance from that end; otherwise the nearest end.
        private static bool PickHostConnectorAndDistance(List<Connector> hostEnds, XYZ tapPoint,
            out Connector hostConn, out double distance)
        {
            hostConn = null;
            distance = 0;
            // The first qualifying end in list order wins, even if another end is closer.
            foreach (Connector c in hostEnds)
            {
                XYZ inward = SafeOutward(c).Negate();
                XYZ origin = SafeOrigin(c);
                if (origin == null || inward.IsZeroLength()) continue;
                // This is the signed distance of the tap point into the host from this end. For
                // example, an end at the origin facing (-1,0,0) has inward (1,0,0), so a tap at
                // (5,2,0) gives 5.
                double along = (tapPoint - origin).DotProduct(inward);
                // The 1e-6 tolerance accepts a point lying on the end's plane, and the Math.Max
                // below turns that tiny negative value into 0.
                if (along < -1e-6) continue;
                hostConn = c;
                distance = Math.Max(0, along);
                return true;
            }
            // This fallback applies only when the point lies behind every end. Its distance is
            // clamped to 0, so such a point reads as sitting at the nearest end.
            hostConn = ConnectorHelper.NearestConnector(hostEnds, tapPoint);
            if (hostConn == null) return false;
            XYZ fallbackInward = SafeOutward(hostConn).Negate();
            distance = Math.Max(0, (tapPoint - SafeOrigin(hostConn)).DotProduct(fallbackInward));
            return true;
        }

        /// <summary>
        /// Finds how far the terminal sits off the line of the outlet's direction. Revit's internal
        /// feet are converted to inches, and any failure reads as 0, the same as a centred
        /// terminal.
        /// </summary>
        private static double LateralOffsetInches(Connector outlet, XYZ termOrigin)
        {
            try
            {
                XYZ dir = SafeOutward(outlet);
                XYZ lateral = ProjectToPlane(termOrigin - outlet.Origin, dir);
                return (lateral == null ? 0 : lateral.GetLength()) * 12.0;
            }
            catch { return 0; }
        }

        // The terminal's neck: the connector that faces up the most, then the highest one.
        private Connector GetTerminalNeckConnector(FamilyInstance terminal)
        {
            // End connectors are preferred. All connectors from GetConnectors(terminal, true) are
            // used only when the terminal has no end connectors.
            List<Connector> conns = ConnectorHelper.GetEndConnectors(terminal);
            if (conns.Count == 0) conns = ConnectorHelper.GetConnectors(terminal, true);
            if (conns.Count == 0) return null;
            if (conns.Count == 1) return conns[0];
            // The direction's height decides first. A connector facing straight up beats a
            // sideways one even if it sits lower. A null origin sorts last in the tie-break.
            return conns
                .OrderByDescending(c => SafeOutward(c).Z)
                .ThenByDescending(c => SafeOrigin(c)?.Z ?? double.MinValue)
                .FirstOrDefault();
        }

        /// <summary>
        /// Tries the main's LevelId, then the terminal's, then two level parameters on the
        /// terminal, and the first valid Level wins. The note names where the level came from, or
        /// why the first two tries failed.
        /// </summary>
        private ElementId ResolveLevelId(FabricationPart main, FamilyInstance terminal, out string note)
        {
            var tried = new List<string>();
            ElementId levelId = VerifiedLevelId(main, out string why);
            if (levelId != ElementId.InvalidElementId) { note = $"'{LevelName(levelId)}' (id {levelId.IntegerValueCompat()}) from the main"; return levelId; }
            tried.Add($"main: {why}");
            levelId = VerifiedLevelId(terminal, out why);
            if (levelId != ElementId.InvalidElementId) { note = $"'{LevelName(levelId)}' (id {levelId.IntegerValueCompat()}) from the terminal"; return levelId; }
            tried.Add($"terminal: {why}");
            foreach (var bip in new[] { BuiltInParameter.FAMILY_LEVEL_PARAM, BuiltInParameter.INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM })
            {
                try
                {
                    ElementId pid = terminal.get_Parameter(bip)?.AsElementId();
                    // A parameter value is accepted only if it resolves to a Level in _doc.
                    if (pid != null && pid != ElementId.InvalidElementId && _doc.GetElement(pid) is Level)
                    { note = $"'{LevelName(pid)}' (id {pid.IntegerValueCompat()}) from the terminal's {bip}"; return pid; }
                }
                catch { }
            }
            // Only the LevelId failures end up in the note; failed parameter lookups add no text.
            note = string.Join("; ", tried);
            return ElementId.InvalidElementId;
        }

        /// <summary>
        /// A LevelId counts only if it resolves to a Level element. why stays empty on success and
        /// explains each rejection.
        /// </summary>
        private ElementId VerifiedLevelId(Element el, out string why)
        {
            why = "";
            if (el == null) { why = "no element"; return ElementId.InvalidElementId; }
            try
            {
                ElementId id = el.LevelId;
                if (id == null || id == ElementId.InvalidElementId) { why = "LevelId is invalid"; return ElementId.InvalidElementId; }
                if (_doc.GetElement(id) is not Level) { why = $"LevelId {id.IntegerValueCompat()} is not a Level"; return ElementId.InvalidElementId; }
                return id;
            }
            catch (Exception ex) { why = "LevelId threw: " + ex.Message; return ElementId.InvalidElementId; }
        }

        private string LevelName(ElementId id)
        {
            // Returns "?" when the id is not a Level or the lookup throws; the name is used only
            // in note text.
            try { return _doc.GetElement(id) is Level lv ? lv.Name : "?"; } catch { return "?"; }
        }

        // Flattened button list, palette order preserved. The linear index runs over every
        // palette slot and is what an explicit item index refers to.
        private static List<FabricationServiceButton> CollectButtons(FabricationService svc, int explicitItemIndex,
            out FabricationServiceButton explicitHit, out int paletteCount)
        {
            var buttons = new List<FabricationServiceButton>();
            explicitHit = null;
            paletteCount = 0;
            if (svc == null) return buttons;
            int linear = 0;
            // If PaletteCount cannot be read, the count stays 0 and the result is an empty list.
            try { paletteCount = svc.PaletteCount; } catch { }
            for (int palette = 0; palette < paletteCount; palette++)
            {
                int count = 0;
                try { count = svc.GetButtonCount(palette); } catch { }
                for (int item = 0; item < count; item++)
                {
                    FabricationServiceButton btn = null;
                    // An unreadable or null slot is left out of the list, but linear still
                    // advances, so explicit indexes count slots. With palettes of 3 and 2 slots,
                    // index 4 is palette 1, item 1.
                    try { btn = svc.GetButton(palette, item); } catch { }
                    // A negative index turns this off. explicitHit stays null if the index is past
                    // the last slot or points at an empty one.
                    if (explicitItemIndex >= 0 && linear == explicitItemIndex) explicitHit = btn;
                    if (btn != null) buttons.Add(btn);
                    linear++;
                }
            }
            return buttons;
        }

        // Ranks buttons by the first token their name matches: an exact name beats a containing
        // one, earlier tokens beat later ones, ties keep palette order. Lower score = better.
        private static List<ButtonHit> RankButtons(List<FabricationServiceButton> all, string[] tokens,
            string[] negatives, string[] requireAnyTokens)
        {
            var hits = new List<ButtonHit>();
            for (int order = 0; order < all.Count; order++)
            {
                FabricationServiceButton btn = all[order];
                // Names are lowercased, but tokens, negatives and required tokens are compared as
                // given with a case-sensitive Contains, so they only match in lowercase.
                string name = SafeName(btn).Trim().ToLowerInvariant();
                if (name.Length == 0) continue;
                if (negatives != null && negatives.Any(n => name.Contains(n))) continue;
                if (requireAnyTokens != null && requireAnyTokens.Length > 0 && !requireAnyTokens.Any(t => name.Contains(t))) continue;
                // Only the first token that matches, exactly or as a substring, is scored, and a
                // button matching no token is left out. For example, with tokens ["tap","saddle"],
                // "shoe tap" scores 1 (token 0, contained) and "saddle" scores 2 (token 1, exact),
                // so "shoe tap" ranks first.
                for (int i = 0; i < tokens.Length; i++)
                {
                    string token = tokens[i];
                    if (name == token)
                    {
                        hits.Add(new ButtonHit { Button = btn, Score = i * 2, Order = order });
                        break;
                    }
                    if (name.Contains(token))
                    {
                        hits.Add(new ButtonHit { Button = btn, Score = i * 2 + 1, Order = order });
                        break;
                    }
                }
            }
            return hits.OrderBy(h => h.Score).ThenBy(h => h.Order).ToList();
        }

        /// <summary>
        /// Returns tap buttons best first, possibly none. searched, paletteCount and buttonCount
        /// describe the search for reporting.
        /// </summary>
        private List<FabricationServiceButton> ResolveTapCandidates(FabricationService svc, Options opt,
            ConnectorProfileType hostShape, bool wantSquare, RouteResult agg, long tid,
            out string[] searched, out int paletteCount, out int buttonCount)
        {
            searched = Array.Empty<string>();
            var all = CollectButtons(svc, opt.TapItemIndex, out FabricationServiceButton explicitHit, out paletteCount);
            buttonCount = all.Count;
            var cands = new List<FabricationServiceButton>();

            // An index or name the operator set is the pick: a name that matches nothing warns and
            // falls through to the host-profile pick.
            if (opt.TapItemIndex >= 0)
            {
                // An explicit index yields at most that one slot, with no damper or profile
                // filtering. An empty slot gives an empty list without a warning.
                searched = new[] { "item index " + opt.TapItemIndex };
                if (explicitHit != null) cands.Add(explicitHit);
                return cands;
            }
            if (!string.IsNullOrWhiteSpace(opt.TapButtonName))
            {
                string want = opt.TapButtonName.Trim().ToLowerInvariant();
                FabricationServiceButton byName =
                    all.FirstOrDefault(b => SafeName(b).ToLowerInvariant().Contains(want));
                if (byName != null) { searched = new[] { opt.TapButtonName.Trim() }; cands.Add(byName); return cands; }
                // When agg is null the warning is dropped, and selection continues without it.
                agg?.Warnings.Add($"Terminal {tid}: tap name override '{opt.TapButtonName}' matched no button in service '{SafeName(svc)}'; using the host-profile pick.");
            }

            string[] priority, negatives;
            if (hostShape == ConnectorProfileType.Round)
            {
                // A round main takes the round saddle taps.
                if (wantSquare)
                    agg?.Warnings.Add($"Terminal {tid}: square tap requested on a round main; the service has no rectangular-throat saddle, using the round saddle taps.");
                priority = RoundHostTapTokens;
                negatives = RoundHostTapNegatives;
            }
            else
            {
                // Rectangular, oval and any other non-round hosts pick their token set by
                // wantSquare. A round host ignores wantSquare apart from the warning above.
                priority = wantSquare ? RectHostSquareTapTokens : RectHostRoundTapTokens;
                negatives = wantSquare ? RectHostSquareTapNegatives : RectHostRoundTapNegatives;
            }
            searched = priority;
            var negs = new List<string>(negatives);
            string[] mustHaveAny = null;
            // A damper request requires at least one damper token in the name. Otherwise damper
            // names are excluded outright.
            if (opt.TapWithDamper) mustHaveAny = DamperTokens;
            else negs.AddRange(DamperTokens);
            var hits = RankButtons(all, priority, negs.ToArray(), mustHaveAny);

            // A damper tap was asked for and none exists: take the best undamped tap and say so.
            if (hits.Count == 0 && opt.TapWithDamper)
            {
                // The fallback ranks again with damper names excluded, so it returns undamped taps
                // only.
                var loose = new List<string>(negatives);
                loose.AddRange(DamperTokens);
                hits = RankButtons(all, priority, loose.ToArray(), null);
                if (hits.Count > 0 && agg != null)
                    agg.Warnings.Add($"Terminal {tid}: no damper tap in service '{SafeName(svc)}'; using '{SafeName(hits[0].Button)}'.");
            }
            cands.AddRange(hits.Select(h => h.Button));
            return cands;
        }

        // An explicit item index wins, then a button whose name contains the preferred name,
        // then the best-ranked button.
        private static FabricationServiceButton ResolveOne(FabricationService svc,
              int explicitItemIndex, string preferredName, string[] priorityTokens, string[] negativeTokens,
              out string[] searched, out int paletteCount, out int buttonCount)
        {
            // searched keeps the priority tokens even when the preferred name decides the pick.
            searched = priorityTokens;
            var buttons = CollectButtons(svc, explicitItemIndex, out FabricationServiceButton explicitHit, out paletteCount);
            buttonCount = buttons.Count;
            if (explicitItemIndex >= 0)
            {
                searched = new[] { "item index " + explicitItemIndex };
                // This may be null for an empty or out-of-range slot; ranking is not tried.
                return explicitHit;
            }
            string want = preferredName?.Trim().ToLowerInvariant() ?? "";
            if (want.Length > 0)
            {
                var byName = buttons.FirstOrDefault(b => SafeName(b).ToLowerInvariant().Contains(want));
                // Unlike the tap path, a preferred name that matches nothing falls through to
                // ranking silently.
                if (byName != null) return byName;
            }
            var ranked = RankButtons(buttons, priorityTokens, negativeTokens, null);
            // The result is null when no button survives the negatives or matches any token.
            return ranked.Count > 0 ? ranked[0].Button : null;
        }

        /// <summary>
        /// A null hostShape leaves out the main clause, and a null searched array prints an empty
        /// list.
        /// </summary>
        private static string NoButtonMessage(string role, FabricationService svc, string hostShape, string[] searched, int paletteCount, int buttonCount) =>
            $"no {role} button in service '{SafeName(svc)}'{(hostShape != null ? " for a " + hostShape + " main" : "")}. " +
            $"Searched button names: {string.Join(", ", (searched ?? Array.Empty<string>()).Select(s => "\"" + s + "\""))} across {paletteCount} palettes ({buttonCount} buttons). " +
            "Set the fitting name override in Terminal Drops settings.";

        /// <summary>
        /// Returns the first loaded service with the given id, or null if none matches.
        /// </summary>
        private static FabricationService FindService(FabricationConfiguration cfg, int serviceId) =>
            LoadedFabricationServices.Get(cfg).FirstOrDefault(service => service.ServiceId == serviceId);

        /// <summary>
        /// A positive size in inches is converted to feet and used for both dimensions; for
        /// example, 8 in becomes 0.667 ft. If that fails or returns null, the part is made at
        /// condition 0, and how records which path was taken.
        /// </summary>
        private FabricationPart CreateSized(FabricationServiceButton btn, double sizeIn, ElementId levelId, out string how)
        {
            how = "";
            if (sizeIn > 0)
            {
                double ft = sizeIn / 12.0;
                try
                {
                    var sized = FabricationPart.Create(_doc, btn, ft, ft, levelId);
                    if (sized != null)
                    {
                        how = "size overload " + sizeIn.ToString("0.##", CultureInfo.InvariantCulture) + " in";
                        return sized;
                    }
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException fex)
                {
                    // Only Revit's InvalidOperationException is caught here; any other exception
                    // from the sized create propagates to the caller.
                    how = "size overload rejected (" + fex.Message + "); ";
                }
            }
            var piece = FabricationPart.Create(_doc, btn, 0, levelId);
            how += "condition 0";
            return piece;
        }
    }
}
