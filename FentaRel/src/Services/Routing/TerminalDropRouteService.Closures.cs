/*
 * Small helper methods and holder types for TerminalDropRouteService's route building, written as
 * instance members so they can be passed as predicates and callbacks, as in
 * FirstOrDefault(IsTermConnector) and Select(strip.Strip). RouteOneState carries the per-terminal
 * route state. Its methods here compare connectors with the terminal connector id, test elements,
 * try a rigid runout inside a sub-transaction, and roll a failed rigid attempt back to marks held
 * in RigidAttemptMarks. The other classes each hold the few values that one predicate or size read
 * needs, and look connectors up again by id when called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.Helpers;
using FentaRel.Models;

namespace FentaRel.Services.Routing
{
    public sealed partial class TerminalDropRouteService
    {
        private sealed partial class RouteOneState
        {
            internal double DistanceToTargetIn(FentaRel.Models.CfmSizingRule r)
            {
                // Absolute gap between a rule's round size and targetIn, in inches. A 10 in rule
                // against an 8 in target scores 2, and so does a 6 in rule.
                return Math.Abs(r.RoundSizeInches - targetIn);
            }

            internal bool OffAxisButWithinStraight(XYZ dir, ref OffAxisBearing a, ref OffAxisFlat b)
            {
                // True only when the OffAxis value exceeds LooseTolFt and, multiplied by 12 into
                // inches, stays within StraightOffsetToleranceInches. Example: 0.1 ft is 1.2 in,
                // which passes against a 2 in tolerance when LooseTolFt is below 0.1.
                return OffAxis(dir, ref a, ref b) > LooseTolFt
                    && OffAxis(dir, ref a, ref b) * 12 <= opt.StraightOffsetToleranceInches;
            }

            internal bool IsTermConnector(Connector c)
            {
                // Matches by connector Id against termConnId, which lets it serve as a predicate,
                // as in the FirstOrDefault lookup in RollBackRigid.
                return c.Id == termConnId;
            }

            /// <summary>
            /// Builds a rigid offset run from the tap outlet to the terminal connector inside a
            /// sub-transaction, so a failed attempt leaves no model changes. With reaim set, the
            /// outlet is first turned toward the terminal and read again after a regenerate. why
            /// carries the failure reason, and stage starts as "plan" until RouteRigidOffset sets
            /// it.
            /// </summary>
            internal bool TryRigidRunout(XYZ reaim, out string why, out string stage)
            {
                why = "";
                stage = "plan";
                bool built = false;
                using (SubTransaction sub = new SubTransaction(service._doc))
                {
                    if (sub.Start() != TransactionStatus.Started)
                    {
                        why = "could not start the rigid runout";
                        return false;
                    }
                    try
                    {
                        Connector from = outlet;
                        if (reaim != null)
                        {
                            service.AimOutletAtTerminal(tap, HostConn(), termConn.Origin, hostShape,
                                out double _, out double _, out double _, reaim);
                            // Regenerate so the re-fetched tap reports its outlet at the turned
                            // position; the tap is read again from the document, keeping the old
                            // one if that lookup fails.
                            service._doc.Regenerate();
                            from = service.GetTapOutletConnector(
                                service._doc.GetElement(tap.Id) as FabricationPart ?? tap, HostConn());
                        }
                        // A null outlet after turning ends the attempt with a reason. Otherwise
                        // RouteRigidOffset gets a flag that is false only for mode "offset-90".
                        if (from == null)
                            why = "the tap outlet could not be read after turning it";
                        else
                            built = service.RouteRigidOffset(svc, opt, levelId, tid, from, termConn, targetIn, neckIn,
                                mode != "offset-90", mainAxis, agg, out why, out stage);
                    }
                    catch (Exception ex) when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException))
                    {
                        // Other exceptions become the failure reason, while a
                        // RegenerationFailedException is not caught here and escapes through the
                        // using block.
                        built = false;
                        why = ex.Message;
                    }
                    // A build that Revit does not commit is reported as a failure, and any
                    // still-open sub-transaction is rolled back.
                    if (built && sub.Commit() != TransactionStatus.Committed)
                    {
                        built = false;
                        why = "Revit did not keep the rigid runout";
                    }
                    if (!built && sub.HasStarted() && !sub.HasEnded())
                        sub.RollBack();
                }
                return built;
            }

            /// <summary>
            /// Undoes the bookkeeping of a failed rigid attempt. Part ids and warnings added after
            /// the marks are removed, and the removed warnings are copied into a.undone without the
            /// "Terminal {tid}: " prefix; for example, warnMark 3 with 5 warnings moves the last
            /// two. Reducer trace fields are restored, the rigid trace fields are cleared, and tap,
            /// outlet and termConn are re-read, each keeping its old value if the lookup fails.
            /// </summary>
            internal void RollBackRigid(ref RigidAttemptMarks a)
            {
                if (agg != null && agg.CreatedPartIds.Count > a.rigidMark)
                    agg.CreatedPartIds.RemoveRange(a.rigidMark, agg.CreatedPartIds.Count - a.rigidMark);
                if (agg != null && agg.Warnings.Count > a.warnMark)
                {
                    WarningPrefixStrip strip = new WarningPrefixStrip { pfx = $"Terminal {tid}: " };
                    a.undone.AddRange(agg.Warnings.Skip(a.warnMark).Select(strip.Strip));
                    agg.Warnings.RemoveRange(a.warnMark, agg.Warnings.Count - a.warnMark);
                }
                trace.ReducerButton = a.redBtn0;
                trace.ReducerCreate = a.redHow0;
                trace.RigidJoinMissIn = double.NaN;
                trace.RigidShort = "";
                tap = service._doc.GetElement(tap.Id) as FabricationPart ?? tap;
                outlet = service.GetTapOutletConnector(tap, HostConn()) ?? outlet;
                termConn = ConnectorHelper.GetConnectors(service._doc.GetElement(terminal.Id), true)
                    .FirstOrDefault(IsTermConnector) ?? termConn;
            }

            internal bool IsTermConnector2(Connector c)
            {
                return c.Id == termConnId;
            }

            internal bool IsFabricationPart(ElementId id)
            {
                return service._doc.GetElement(id) is FabricationPart;
            }

            internal bool IsFabricationStraight(ElementId id)
            {
                try
                {
                    // Any failure, including an element that is null or not a FabricationPart,
                    // counts as not a straight.
                    return ((FabricationPart)service._doc.GetElement(id)).IsAStraight();
                }
                catch
                {
                    return false;
                }
            }

            internal bool IsTermConnector3(Connector c)
            {
                return c.Id == termConnId;
            }

            internal bool NotHeldBefore(long h)
            {
                return !heldBefore.Contains(h);
            }
        }

        private sealed class OutletSizeRead
        {
            public int outletId;
            public RouteOneState route;
            internal double OutletSizeInches()
            {
                // The size comes from a fresh lookup of the outlet by id on each call, not from a
                // stored Connector, so it follows the current route.tap.
                return TerminalDropRouteService.ConnSizeInches(
                    TerminalDropRouteService.ConnRefresh(route.tap, outletId));
            }
        }

        private struct OffAxisBearing
        {
            public XYZ bearing;
        }

        private struct OffAxisFlat
        {
            public XYZ flat;
        }

        /// <summary>
        /// Snapshot taken before a rigid attempt: the list lengths to truncate back to, the list
        /// that collects undone warnings, and the reducer trace values to restore.
        /// </summary>
        private struct RigidAttemptMarks
        {
            public int rigidMark;
            public int warnMark;
            public List<string> undone;
            public string redBtn0;
            public string redHow0;
        }

        private sealed class WarningPrefixStrip
        {
            public string pfx;
            internal string Strip(string w)
            {
                // Ordinal prefix strip: with pfx "Terminal 7: ", the text "Terminal 7: short run"
                // becomes "short run", and text without the prefix is returned unchanged.
                return w.StartsWith(pfx, StringComparison.Ordinal)
                    ? w.Substring(pfx.Length) : w;
            }
        }

        private sealed class TidyAddedPartFilter
        {
            public List<ElementId> mine; public long newestOwn;
            public RouteOneState route;
            internal bool IsAddedSinceMark(ElementId id)
            {
                // Accepts fabrication parts whose id value is above newestOwn and that are not in
                // mine. Example: with newestOwn 500, a fabrication part with id 512 passes unless
                // 512 is already listed.
                return FentaRel.Models.ElementIdCompat.IntegerValueCompat(id) > newestOwn
                    && !mine.Contains(id) && route.service._doc.GetElement(id) is FabricationPart;
            }
        }

        private sealed class StretchAndFitElbow
        {
            public Connector inlet;
            public FabricationPart elbow;
            public int inletId;
            public Connector termConn;
            // The inlet IS on the elbow, so use exclusive membership, never coordinate coincidence.
            internal bool IsNotInlet(Connector c)
            {
                return !(c.Id == inlet.Id);
            }
            internal double InletSizeInches()
            {
                // Looks the inlet up again by inletId on the elbow, so the size reflects the
                // elbow's current state.
                return TerminalDropRouteService.ConnSizeInches(
                    TerminalDropRouteService.ConnRefresh(elbow, inletId));
            }

            internal bool IsTermConnector(Connector c)
            {
                // Compares against the Id of the stored termConn.
                return c.Id == termConn.Id;
            }

        }
    }
}
