/*
 * Places the straight-drop runout from a tap outlet to a diffuser neck. The runout has up to three
 * parts: an optional rigid round straight along the outlet axis, an optional reducer on a round
 * neck, and a flex run. RouteStraightDrop drives the work. It takes lengths from a feasible
 * FlexPlan (built through PlanFlexRunout) or derives them from the outlet-to-neck gap. In the
 * derived case, NeckFittingFt measures the neck fitting, which for round necks means
 * trial-creating a reducer in a rolled-back sub-transaction. Measurements go to the shared
 * DropTrace and non-fatal problems to the result's warnings. The static helpers describe plans,
 * neck sizes and advice, check reducer joins, count open ends, and build a note after commit for
 * rectangular necks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using FentaRel.Helpers;
using FentaRel.Models;
using FentaRel.Services.Clash.Core;

namespace FentaRel.Services.Routing
{
    public sealed partial class TerminalDropRouteService
    {
        /// <summary>
        /// Returns false with an error only when the straight cannot be resolved, created, sized to
        /// two ends or aligned. Sizing, length, join, reducer and flex problems are added to
        /// agg.Warnings instead, and the method still returns true. Both agg and the trace may be
        /// null, and every write to them is guarded.
        /// </summary>
        private bool RouteStraightDrop(FabricationService svc, Options opt, ElementId levelId, long tid,
            Connector outlet, Connector termConn, double targetSizeIn, double neckSizeIn, double flexLenFt,
            RouteResult agg, out string error, TerminalDropRoutePolicy.FlexPlan flexPlan = null)
        {
            error = "";
            DropTrace trace = _trace;
            // Raw outlet-to-neck distance; it is kept for the trace and becomes the span again if
            // the reducer is dropped for lack of room.
            double gapFt = outlet.Origin.DistanceTo(termConn.Origin);
            bool wantFlex = opt.AddFlex && flexLenFt > Eps;
            bool roundNeck = SafeShape(termConn) == ConnectorProfileType.Round;
            // A reducer is wanted only when a flex is placed on a round neck whose known size
            // differs from the run by more than 0.05 in. For example, an 8 in run to a 6 in neck
            // needs one, while 6.03 in to 6 in does not.
            bool needReducer = wantFlex && roundNeck && neckSizeIn > 0.0 && Math.Abs(targetSizeIn - neckSizeIn) > 0.05;
            string neckFittingName = roundNeck ? "reducer" : "transition";
            // An infeasible plan is treated like no plan, so the lengths fall back to the
            // gap-based derivation below.
            bool planned = flexPlan != null && flexPlan.Feasible;
            // Owner and connector ids are captured so the same connectors can be found again after
            // the document changes.
            ElementId termOwnerId = termConn.Owner.Id;
            ElementId outletOwnerId = outlet.Owner.Id;
            int termConnId = termConn.Id;
            int outletConnId = outlet.Id;
            // The neck fitting length is zero without flex, comes from the plan when there is one,
            // and is otherwise measured; measuring also sets neckFittingName.
            double neckFittingFt = !wantFlex
                ? 0.0
                : planned
                    ? flexPlan.FittingAtNeckFt
                    : NeckFittingFt(svc, opt, levelId, termConn, targetSizeIn, neckSizeIn, out neckFittingName);

            if (wantFlex && !planned)
            {
                // Re-read both connectors after the neck fitting was measured.
                termConn = ConnectorHelper.GetConnectors(_doc.GetElement(termOwnerId), true)
                    .FirstOrDefault(c => c.Id == termConnId) ?? termConn;
                // If the id is no longer found on its owner, the connector object held before
                // measuring is kept.
                outlet = ConnectorHelper.GetConnectors(_doc.GetElement(outletOwnerId), true)
                    .FirstOrDefault(c => c.Id == outletConnId) ?? outlet;
            }

            XYZ neckOut = SafeOutward(termConn);
            // The far end of the neck fitting is the neck origin pushed out along the neck's
            // outward direction by the fitting length; with no direction it stays at the neck
            // origin.
            XYZ neckFittingEnd = neckOut == null ? termConn.Origin : termConn.Origin + neckOut.Normalize() * neckFittingFt;
            double spanFt = outlet.Origin.DistanceTo(neckFittingEnd);
            XYZ outletOut = SafeOutward(outlet);
            // Signed distance of the fitting end in front of the outlet, measured along the
            // outlet's outward axis. For example, an outlet facing down with the fitting end 0.5
            // ft below it gives 0.5. A negative value means the end lies behind the outlet.
            // Without an outlet direction the plain span is used.
            double aheadFt = outletOut == null || outletOut.IsZeroLength()
                ? spanFt
                : (neckFittingEnd - outlet.Origin).DotProduct(outletOut.Normalize());

            // If the reducer end would sit less than 1 in ahead of the outlet, the reducer is left
            // out: its length drops to zero and the span returns to the raw gap.
            bool reducerNoRoom = needReducer && !planned && aheadFt <= 1.0 / 12.0;
            if (reducerNoRoom)
            {
                neckFittingFt = 0.0;
                spanFt = gapFt;
            }

            // The same 1 in test applies to a rectangular or oval neck. The transition there
            // cannot be left out, so when the neck is larger than the run the flex goes to neck
            // size instead. The transition length is then recomputed for that size, with the same
            // 5.5 in fallback NeckFittingFt uses.
            bool transitionNoRoom = wantFlex && !planned && !roundNeck && aheadFt <= 1.0 / 12.0;
            bool flexAtNeckSize = transitionNoRoom && neckSizeIn > targetSizeIn + 0.05;
            if (flexAtNeckSize)
            {
                try
                {
                    neckFittingFt = TerminalDropRoutePolicy.RevitTransitionFt(termConn.Width, termConn.Height, neckSizeIn / 12.0);
                }
                catch (Exception ex) when (!(ex is RegenerationFailedException))
                {
                    neckFittingFt = 5.5 / 12.0;
                }
                neckFittingEnd = neckOut == null ? termConn.Origin : termConn.Origin + neckOut.Normalize() * neckFittingFt;
                spanFt = outlet.Origin.DistanceTo(neckFittingEnd);
            }

            // The flex takes up to the band length and the rigid straight takes the rest. With a 5
            // ft band, a 4 ft span gives 4 ft flex and 0 rigid, while a 7 ft span gives 5 ft flex
            // and 2 ft rigid. A feasible plan overrides both values.
            double flexFt = wantFlex ? Math.Min(flexLenFt, spanFt) : 0.0;
            double rigidFt = Math.Max(0.0, spanFt - flexFt);
            if (planned && wantFlex)
            {
                rigidFt = flexPlan.RigidFt;
                flexFt = flexPlan.ChordFt;
            }

            if (trace != null)
            {
                trace.GapFt = gapFt;
                trace.RigidFt = rigidFt;
                trace.FlexFt = flexFt;
            }

            double riseFt = 0.0;
            // Only for an unplanned non-round neck with room ahead: TerminalDropRoutePolicy.Rise
            // is measured from the end of the rigid run to the fitting end and to the neck. The
            // rise is kept only if the fitting end rises over 1 in and at least 1 in more than the
            // neck does. It is used later only to choose a warning.
            if (wantFlex && !planned && !roundNeck && !transitionNoRoom && neckOut != null && outletOut != null && !outletOut.IsZeroLength())
            {
                Vec3 axis = V(outletOut.Normalize());
                Vec3 runEndPt = V(outlet.Origin + outletOut.Normalize() * rigidFt);
                Vec3 inward = V(neckOut.Negate().Normalize());
                double riseToFitting = TerminalDropRoutePolicy.Rise(runEndPt, axis, V(neckFittingEnd), inward);
                double riseToNeck = TerminalDropRoutePolicy.Rise(runEndPt, axis, V(termConn.Origin), inward);
                if (riseToFitting > 1.0 / 12.0 && riseToFitting > riseToNeck + 1.0 / 12.0)
                {
                    riseFt = riseToFitting;
                }
            }

            Connector rigidEndConn = null;
            // Rigid lengths of 1 in or less are skipped, and the flex then starts at the outlet
            // itself.
            if (rigidFt > 1.0 / 12.0)
            {
                string[] tried;
                int count, index;
                // The straight button is resolved from the option's index or name with the name
                // tokens; on failure the palette is logged and the drop aborts.
                FabricationServiceButton button = ResolveOne(svc, opt.StraightItemIndex, opt.StraightButtonName,
                    StraightNameTokens, StraightNegativeTokens, out tried, out count, out index);
                if (button == null)
                {
                    error = NoButtonMessage("round straight", svc, null, tried, count, index);
                    _log?.Palette(svc);
                    return false;
                }

                string buttonName = SafeName(button);
                if (trace != null)
                {
                    trace.StraightButton = buttonName;
                }

                FabricationPart straight;
                string createHow;
                try
                {
                    straight = CreateSized(button, targetSizeIn, levelId, out createHow);
                }
                catch (Exception ex) when (!(ex is RegenerationFailedException))
                {
                    error = "straight '" + buttonName + "' Create failed: " + ex.Message;
                    return false;
                }
                if (straight == null)
                {
                    error = "straight '" + buttonName + "' Create returned null.";
                    return false;
                }
                if (agg != null)
                {
                    // Parts are recorded as soon as they are created, so they stay listed even if
                    // a later step returns false.
                    agg.CreatedPartIds.Add(straight.Id);
                }
                if (trace != null)
                {
                    trace.StraightCreate = createHow;
                }

                List<Connector> ends = ConnectorHelper.GetEndConnectors(straight);
                if (ends.Count < 2)
                {
                    error = "Round straight has fewer than 2 connectors.";
                    return false;
                }

                // The near end is the one closest to the outlet, and far is the other. Their ids
                // are kept because ConnRefresh re-reads the connectors after each document change.
                Connector near = ConnectorHelper.NearestConnector(ends, outlet.Origin);
                Connector far = ends.FirstOrDefault(c => c.Id != near.Id) ?? ends[1];
                int nearId = near.Id;
                int farId = far.Id;
                double straightIn = ConnSizeInches(near);
                // The straight is resized only when it is off by more than SizeTolIn. A failed
                // resize is a warning, and straightIn then reports the size actually reached.
                if (Math.Abs(straightIn - targetSizeIn) > SizeTolIn)
                {
                    string sizeHow, sizeWhy;
                    bool sized = TrySetPartSize(straight, near, targetSizeIn,
                        () => ConnSizeInches(ConnRefresh(straight, nearId)), out sizeHow, out sizeWhy);
                    near = ConnRefresh(straight, nearId) ?? near;
                    far = ConnRefresh(straight, farId) ?? far;
                    straightIn = ConnSizeInches(near);
                    if (trace != null)
                    {
                        trace.StraightSizeHow = sized ? sizeHow : "unsized: " + sizeWhy;
                    }
                    if (!sized && agg != null)
                    {
                        agg.Warnings.Add($"Terminal {tid}: straight '{buttonName}' stayed at {straightIn:0.##} in (wanted {targetSizeIn:0.##} in): {sizeWhy}. {SizeRemedy}");
                    }
                }
                else if (trace != null)
                {
                    trace.StraightSizeHow = "at creation";
                }
                if (trace != null)
                {
                    trace.StraightSizeIn = straightIn;
                }

                bool aligned;
                try
                {
                    // Moves the straight so its near end meets the outlet; an exception or a false
                    // result is fatal.
                    aligned = FabricationPart.AlignPartByConnectors(_doc, near, outlet, 0.0);
                }
                catch (Exception ex) when (!(ex is RegenerationFailedException))
                {
                    error = "AlignPartByConnectors failed: " + ex.Message;
                    return false;
                }
                if (!aligned)
                {
                    error = "AlignPartByConnectors returned false for the straight.";
                    return false;
                }

                // Regeneration makes the aligned geometry current before the length is set from
                // the near, far and outlet connectors.
                _doc.Regenerate();
                near = ConnRefresh(straight, nearId) ?? near;
                far = ConnRefresh(straight, farId) ?? far;

                string lengthHow, lengthWhy;
                bool lengthSet = TrySetStraightLength(straight, near, far, outlet, rigidFt, out lengthHow, out lengthWhy);
                if (trace != null)
                {
                    trace.StraightLengthHow = lengthSet ? lengthHow : "not applied: " + lengthWhy;
                }
                // A length that is not applied leaves the ITM default. The "length-dimension"
                // route succeeds but takes Length off Auto, so it warns as well.
                if (!lengthSet)
                {
                    if (agg != null)
                    {
                        agg.Warnings.Add($"Terminal {tid}: straight '{buttonName}' length {rigidFt:0.##} ft not applied ({lengthWhy}); left at the ITM default. {LengthRemedy}");
                    }
                }
                else if (lengthHow == "length-dimension" && agg != null)
                {
                    agg.Warnings.Add($"Terminal {tid}: straight '{buttonName}' length was written as a Value into its Length dimension (free-end stretch rejected: {lengthWhy}). That flips Length off Auto; Edit Part then OK on the straight flips it back before Optimize Lengths or Design to Fab.");
                }

                string joinWhy;
                // Joining to the outlet happens after the length change; a failure only warns and
                // reports both sizes.
                if (!TryConnect(ConnRefresh(straight, nearId) ?? near, outlet, out joinWhy) && agg != null)
                {
                    agg.Warnings.Add($"Terminal {tid}: straight did not couple to the tap outlet ({joinWhy}); outlet {ConnSizeInches(outlet):0.##} in, straight {straightIn:0.##} in.");
                }

                // The straight's far end becomes the start of the flex.
                rigidEndConn = ConnRefresh(straight, farId) ?? far;
            }

            Connector flexStart = rigidEndConn ?? outlet;
            // Without flex, the rigid end (or the outlet) is joined straight to the terminal. A
            // size difference over 0.05 in adds a warning to place a reducer by hand.
            if (!wantFlex)
            {
                string looseWhy;
                if (!TryConnect(flexStart, termConn, out looseWhy) && agg != null)
                {
                    agg.Warnings.Add($"Terminal {tid}: drop placed but the terminal join is loose: {looseWhy}");
                }
                if (Math.Abs(targetSizeIn - neckSizeIn) > 0.05 && agg != null)
                {
                    agg.Warnings.Add($"Terminal {tid}: run {targetSizeIn:0.#} in vs neck {neckSizeIn:0.#} in; add a reducer at the diffuser.");
                }
                return true;
            }

            // By default the flex runs at the run size straight onto the neck.
            double flexSizeIn = targetSizeIn;
            Connector flexEnd = termConn;
            if (flexAtNeckSize)
            {
                flexSizeIn = neckSizeIn;
                if (agg != null)
                {
                    agg.Warnings.Add($"Terminal {tid}: the transition Revit adds at the {NeckSizeText(termConn)} neck would leave no room for a {targetSizeIn:0.#} in flex ahead of the tap outlet, so the flex runs at neck size ({neckSizeIn:0.#} in) and the transition is shorter.");
                }
            }
            else if (transitionNoRoom && agg != null)
            {
                agg.Warnings.Add(string.Format(CultureInfo.InvariantCulture,
                    "Terminal {0}: the transition Revit adds at the {1} neck stands about {2:0.#} in out from it and leaves no room for the flex ahead of the tap outlet; review the runout, or pick the tap point higher above the diffuser.",
                    tid, NeckSizeText(termConn), neckFittingFt * 12.0));
            }

            if (needReducer)
            {
                Connector reducerRunEnd = null;
                // The warning count is recorded so that, if the reducer turns out loose, the
                // warnings TryPlaceReducer added can be removed along with it.
                int warningsBefore = agg != null ? agg.Warnings.Count : 0;
                // Short-circuiting skips TryPlaceReducer entirely when there is no room, and
                // treats a missing run end as a failed placement.
                bool reducerPlaced = !reducerNoRoom
                    && TryPlaceReducer(svc, opt, levelId, tid, termConn, neckSizeIn, targetSizeIn, agg, out reducerRunEnd, null, null, out _)
                    && reducerRunEnd != null;
                bool reducerLoose = false;
                // A reducer that is placed but not joined to the neck is undone: its warnings are
                // removed, its id is taken out of CreatedPartIds, the part is deleted and the
                // document regenerated.
                if (reducerPlaced && !ReducerJoinsNeck(reducerRunEnd, termConn))
                {
                    reducerLoose = true;
                    reducerPlaced = false;
                    if (agg != null && agg.Warnings.Count > warningsBefore)
                    {
                        agg.Warnings.RemoveRange(warningsBefore, agg.Warnings.Count - warningsBefore);
                    }
                    ElementId reducerId = reducerRunEnd.Owner?.Id;
                    if (reducerId != null)
                    {
                        if (agg != null)
                        {
                            agg.CreatedPartIds.Remove(reducerId);
                        }
                        SafeDelete(_doc.GetElement(reducerId) as FabricationPart);
                        _doc.Regenerate();
                    }
                }

                if (reducerPlaced)
                {
                    flexEnd = reducerRunEnd;
                }
                else
                {
                    // With no reducer, whether for lack of room, a loose join or a failed
                    // placement, the flex runs at neck size onto the neck. One warning names which
                    // of the three cases applied.
                    flexSizeIn = neckSizeIn;
                    string from = rigidEndConn != null ? "rigid end" : "tap outlet";
                    if (agg != null)
                    {
                        agg.Warnings.Add(reducerNoRoom
                            ? $"Terminal {tid}: the {targetSizeIn:0.#} to {neckSizeIn:0.#} in reducer at the diffuser would leave no room for the flex, so it was left out; the flex runs at neck size from the {from}."
                            : reducerLoose
                                ? $"Terminal {tid}: the {targetSizeIn:0.#} to {neckSizeIn:0.#} in reducer could not be joined to the diffuser neck, so it was left out; the flex runs at neck size from the {from}."
                                : $"Terminal {tid}: no reducer placed ({targetSizeIn:0.#} in to {neckSizeIn:0.#} in); flex runs at neck size from the {from}.");
                    }
                }
            }

            XYZ startDir = null;
            XYZ endDir = null;
            // Only a planned run passes end directions: the outlet's outward direction, and the
            // reversed outward direction of the flex end (the reducer run end or the neck).
            if (planned)
            {
                startDir = SafeOutward(outlet);
                endDir = SafeOutward(flexEnd)?.Negate();
            }

            string flexWhy;
            if (!CreateFlexRun(opt, levelId, tid, flexStart, flexEnd, flexSizeIn, agg, out flexWhy, startDir, endDir, termConn))
            {
                if (agg != null)
                {
                    // A failed flex leaves the parts already placed and warns; it still counts as
                    // success for the method.
                    agg.Warnings.Add($"Terminal {tid}: flex not created ({flexWhy}); {(rigidEndConn != null ? "rigid stub" : "tap")}{(!ReferenceEquals(flexEnd, termConn) ? " and the reducer on the neck" : "")} left, finish the runout manually.");
                }
            }
            else
            {
                // The actual flex length from the trace, minus the transition length for non-round
                // necks; with no trace it is 0, so the length warning cannot fire.
                double flexAlongFt = trace == null ? 0.0 : trace.FlexActualFt - (roundNeck ? 0.0 : neckFittingFt);
                // The rise warning takes priority over the length warning. The length warning
                // needs an overrun above 0.5 ft, for example 5.6 ft of flex against a 5 ft band.
                if (riseFt > 0.0)
                {
                    if (agg != null)
                    {
                        agg.Warnings.Add(string.Format(CultureInfo.InvariantCulture,
                            "Terminal {0}: the transition Revit adds at the {1} neck stands about {2:0.#} in tall, so the {3:0.#} in flex rises about {4:0.#} in above the tap outlet to reach it. Review the runout or pick the tap point higher above the diffuser{5}.",
                            tid, NeckSizeText(termConn), neckFittingFt * 12.0, flexSizeIn, riseFt * 12.0,
                            string.Equals(opt.RoutingMode, "straight", StringComparison.OrdinalIgnoreCase)
                                ? ", or use Auto so the drop can take the tap and elbow route"
                                : ""));
                    }
                }
                else if (flexAlongFt > flexLenFt + 0.5 && agg != null)
                {
                    agg.Warnings.Add($"Terminal {tid}: flex is {flexAlongFt:0.#} ft along its bend, longer than the band's {flexLenFt:0.#} ft. Move the tap point closer to the diffuser or lengthen the band.");
                }

                // Non-round neck details are saved on the trace so RectNeckNoteAfterCommit can
                // find the neck and the flex again later.
                if (!roundNeck && trace != null)
                {
                    trace.RectNeckShape = SafeShape(termConn) == ConnectorProfileType.Oval ? "oval" : "rectangular";
                    trace.RectNeckFlexIn = flexSizeIn;
                    trace.RectNeckText = NeckSizeText(termConn);
                    trace.NeckConnId = termConn.Id;
                    trace.TerminalElemId = termConn.Owner.Id;
                }
            }
            return true;
        }

        /// <summary>
        /// If any outlet or neck origin or direction cannot be read, this returns a plan carrying
        /// only a reason and the code "input", without calling the policy.
        /// </summary>
        private static TerminalDropRoutePolicy.FlexPlan PlanFlexRunout(Connector outlet, Connector termConn, double flexFt,
            double neckFittingFt, double flexDiameterFt, string neckFittingName = "reducer")
        {
            XYZ outletOrigin = SafeOrigin(outlet);
            XYZ outletOut = SafeOutward(outlet);
            XYZ neckOrigin = SafeOrigin(termConn);
            XYZ neckOut = SafeOutward(termConn);
            if (outletOrigin == null || outletOut == null || neckOrigin == null || neckOut == null)
            {
                return new TerminalDropRoutePolicy.FlexPlan { Reason = "outlet or neck geometry could not be read", Code = "input" };
            }
            return TerminalDropRoutePolicy.PlanFlexRunout(V(outletOrigin), V(outletOut), V(neckOrigin), V(neckOut),
                flexFt, 0.0, flexDiameterFt, neckFittingFt, neckFittingName);
        }

        /// <summary>
        /// Round necks need a fitting only for a real size difference, and it is measured by a
        /// trial reducer. Other necks get the transition length the policy computes from the neck's
        /// width and height and the run diameter in feet, or 5.5 in if that throws.
        /// </summary>
        private double NeckFittingFt(FabricationService svc, Options opt, ElementId levelId, Connector neck,
            double runIn, double neckIn, out string name)
        {
            bool round = SafeShape(neck) == ConnectorProfileType.Round;
            name = round ? "reducer" : "transition";
            if (round)
            {
                // The negated comparisons also return zero when a size is NaN.
                if (!(neckIn > 0.0) || !(Math.Abs(runIn - neckIn) > 0.05))
                {
                    return 0.0;
                }
                return MeasureReducerLengthFt(svc, opt, levelId, neckIn, runIn);
            }
            try
            {
                return TerminalDropRoutePolicy.RevitTransitionFt(neck.Width, neck.Height, runIn / 12.0);
            }
            catch (Exception ex) when (!(ex is RegenerationFailedException))
            {
                return 5.5 / 12.0;
            }
        }

        /// <summary>
        /// True when some end of the reducer other than its run end is connected to a connector
        /// whose owner is the neck's owner. Owners are compared by integer id, and any exception
        /// gives false.
        /// </summary>
        private static bool ReducerJoinsNeck(Connector reducerRunEnd, Connector neck)
        {
            try
            {
                FabricationPart reducer = reducerRunEnd?.Owner as FabricationPart;
                if (reducer == null || neck?.Owner == null)
                {
                    return false;
                }
                long neckOwner = ElementIdCompat.IntegerValueCompat(neck.Owner.Id);
                int runEndId = reducerRunEnd.Id;
                return ConnectorHelper.GetEndConnectors(reducer).Any(c =>
                {
                    if (c.Id == runEndId)
                    {
                        return false;
                    }
                    try
                    {
                        return c.IsConnected && c.AllRefs.Cast<Connector>()
                            .Any(r => r.Owner != null && ElementIdCompat.IntegerValueCompat(r.Owner.Id) == neckOwner);
                    }
                    catch
                    {
                        return false;
                    }
                });
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Used after commit: it re-reads the neck by terminal and connector id. If the recorded
        /// flex element is among the neck's physical ref owners, it appends to the trace's
        /// NeckOutcome and returns a user note; otherwise it returns empty. Traces without a
        /// recorded non-round neck (RectNeckFlexIn of 0) return empty at once.
        /// </summary>
        private string RectNeckNoteAfterCommit(DropTrace t)
        {
            try
            {
                if (t == null || t.TerminalElemId == null || t.RectNeckFlexIn <= 0.0)
                {
                    return "";
                }
                Connector neck = ConnectorHelper.GetConnectors(_doc.GetElement(t.TerminalElemId), true)
                    .FirstOrDefault(c => c.Id == t.NeckConnId);
                HashSet<long> owners = neck == null || t.FlexElemId == null ? null : PhysicalRefOwners(neck);
                if (owners == null || !owners.Contains(ElementIdCompat.IntegerValueCompat(t.FlexElemId)))
                {
                    return "";
                }
                t.NeckOutcome = (t.NeckOutcome.Length > 0 ? t.NeckOutcome + "; " : "") + "round flex joined straight to the neck, no transition";
                return string.Format(CultureInfo.InvariantCulture,
                    "Terminal {0}: the {1:0.#} in flex is joined straight to the {2} diffuser neck; Revit added no transition there. Add {3} to round transition at the diffuser.",
                    t.TerminalId, t.RectNeckFlexIn, t.RectNeckText, t.RectNeckShape == "oval" ? "an oval" : "a rectangular");
            }
            catch (Exception ex) when (!(ex is RegenerationFailedException))
            {
                return "";
            }
        }

        private static string NeckSizeText(Connector neck)
        {
            try
            {
                if (SafeShape(neck) == ConnectorProfileType.Round)
                {
                    return $"{ConnSizeInches(neck):0.#} in";
                }
                // Connector dimensions are in feet, so a 1.0 by 0.5 ft neck reads "12 x 6 in".
                return string.Format(CultureInfo.InvariantCulture, "{0:0.#} x {1:0.#} in", neck.Width * 12.0, neck.Height * 12.0);
            }
            catch
            {
                return $"{ConnSizeInches(neck):0.#} in";
            }
        }

        /// <summary>
        /// Turns a plan failure code into advice. For a non-round neck, "room" gets transition
        /// advice; for a round neck it breaks to the reducer advice at the end. Unknown codes say
        /// to finish by hand.
        /// </summary>
        private static string FlexAdvice(string code, bool roundNeck = true)
        {
            switch (code)
            {
                case "room":
                    if (!roundNeck)
                    {
                        return "Pick the tap point higher above the diffuser, or size the band's run closer to the neck so Revit's transition is shorter.";
                    }
                    break;
                case "reach":
                    return "Pick the tap point closer to the diffuser or lengthen the band's flex.";
                case "radius":
                    return "Pick the tap point farther from the diffuser, or on another side of the main, so the flex can bend gently.";
                case "behind":
                case "turn":
                    return "Pick the tap point on a main that runs beside or above the diffuser.";
                default:
                    return "Finish the run by hand.";
            }
            return "Pick the tap point higher above the diffuser, or size the band's run to the neck so no reducer is needed.";
        }

        /// <summary>
        /// Measures a reducer by really creating it inside a sub-transaction, setting its ends,
        /// regenerating, and taking the distance between its first two end connectors. The finally
        /// block rolls back whatever was started, so nothing remains in the model. A missing
        /// button, missing ends or a failure returns 0. A sub-transaction that will not start, or a
        /// zero length, returns ReducerLengthGuessFt.
        /// </summary>
        private double MeasureReducerLengthFt(FabricationService svc, Options opt, ElementId levelId, double runIn, double neckIn)
        {
            string[] tried;
            int count, index;
            FabricationServiceButton button = ResolveOne(svc, opt.ReducerItemIndex, opt.ReducerButtonName,
                ReducerNameTokens, ReducerNegativeTokens, out tried, out count, out index);
            if (button == null)
            {
                return 0.0;
            }

            using (SubTransaction sub = new SubTransaction(_doc))
            {
                if (sub.Start() != TransactionStatus.Started)
                {
                    return ReducerLengthGuessFt;
                }
                try
                {
                    string createHow;
                    FabricationPart reducer = CreateSized(button, runIn, levelId, out createHow);
                    if (reducer == null)
                    {
                        return 0.0;
                    }
                    TrySetReducerEnds(reducer, runIn, neckIn, null);
                    _doc.Regenerate();
                    List<Connector> ends = ConnectorHelper.GetEndConnectors(reducer);
                    if (ends.Count < 2)
                    {
                        return 0.0;
                    }
                    double length = ends[0].Origin.DistanceTo(ends[1].Origin);
                    return length > Eps ? length : ReducerLengthGuessFt;
                }
                catch (Exception ex) when (!(ex is RegenerationFailedException))
                {
                    return 0.0;
                }
                finally
                {
                    if (sub.HasStarted() && !sub.HasEnded())
                    {
                        sub.RollBack();
                    }
                }
            }
        }

        private static List<XYZ> FlexPathPoints(Connector outlet, Connector termConn, TerminalDropRoutePolicy.FlexPlan p)
        {
            XYZ outletOrigin = SafeOrigin(outlet);
            XYZ outletOut = SafeOutward(outlet);
            XYZ neckOrigin = SafeOrigin(termConn);
            XYZ neckOut = SafeOutward(termConn);
            if (outletOrigin == null || outletOut == null || neckOrigin == null || neckOut == null)
            {
                // With incomplete geometry the path is just two points, using whichever origin
                // exists for both ends.
                return new List<XYZ> { outletOrigin ?? neckOrigin, neckOrigin ?? outletOrigin };
            }
            // The path points come from the policy as Vec3 and are converted back to XYZ; a null
            // plan passes zero rigid and fitting lengths.
            return TerminalDropRoutePolicy.FlexPath(V(outletOrigin), V(outletOut), V(neckOrigin), V(neckOut),
                    p != null ? p.RigidFt : 0.0, 16,
                    p != null ? p.FittingFt : 0.0,
                    p != null ? p.FittingAtNeckFt : 0.0)
                .Select(v => new XYZ(v.X, v.Y, v.Z))
                .ToList();
        }

        /// <summary>
        /// Null gives empty text and an infeasible plan gives its reason. Otherwise it gives a
        /// one-line summary in inches and feet, where a fitting on the neck is named before a
        /// reducer ahead of the flex, and an infinite bend radius prints as "straight".
        /// </summary>
        private static string DescribeFlexPlan(TerminalDropRoutePolicy.FlexPlan p, string neckFittingName = "reducer")
        {
            if (p == null)
            {
                return "";
            }
            if (!p.Feasible)
            {
                return "not used: " + p.Reason;
            }
            string fitting = p.FittingAtNeckFt > Eps
                ? string.Format(CultureInfo.InvariantCulture, ", {0} {1:0.#} in on the neck", neckFittingName, p.FittingAtNeckFt * 12.0)
                : p.FittingFt > Eps
                    ? string.Format(CultureInfo.InvariantCulture, ", reducer {0:0.#} in ahead of the flex", p.FittingFt * 12.0)
                    : "";
            return string.Format(CultureInfo.InvariantCulture,
                "rigid {0:0.##} ft along the outlet, flex over {2:0.##} ft turning {3:0} deg (about {4:0.##} ft of flex, tightest bend {5} in radius){1}; neck {6:0.#} in along, {7:0.#} in off the outlet axis",
                p.RigidFt, fitting, p.ChordFt, p.BendDeg, p.EstimatedFlexFt,
                double.IsInfinity(p.MinBendRadiusFt) ? "straight" : (p.MinBendRadiusFt * 12.0).ToString("0.#", CultureInfo.InvariantCulture),
                p.AlongAxisFt * 12.0, p.OffAxisFt * 12.0);
        }

        private static Vec3 V(XYZ p)
        {
            // Copies the components as they are; no unit or axis change.
            return new Vec3(p.X, p.Y, p.Z);
        }

        /// <summary>
        /// Counts unconnected end connectors across the given ids. Ids that are not fabrication
        /// parts are skipped, and an end whose connection state throws is counted as open.
        /// </summary>
        private int OpenEnds(IEnumerable<ElementId> ids)
        {
            int open = 0;
            foreach (ElementId id in ids)
            {
                FabricationPart part = _doc.GetElement(id) as FabricationPart;
                if (part == null)
                {
                    continue;
                }
                foreach (Connector end in ConnectorHelper.GetEndConnectors(part))
                {
                    try
                    {
                        if (!end.IsConnected)
                        {
                            open++;
                        }
                    }
                    catch
                    {
                        open++;
                    }
                }
            }
            return open;
        }
    }
}
