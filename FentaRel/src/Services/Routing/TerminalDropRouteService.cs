/*
 * Runs an interactive loop in which the user picks an air terminal and then a tap point on a
 * fabrication duct main, and routes each pair as a drop inside its own Revit transaction. RouteOne
 * does the routing. This method handles the picks, commit or rollback, trimming of created part
 * ids on failure, and per-terminal logging through DropLog. _log lives for the whole run, while
 * _trace holds only the current terminal's trace and is cleared once that terminal is logged. At
 * the end, notes, errors and a capped slice of warnings are merged into result.Warnings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Fabrication;
using Autodesk.Revit.UI.Selection;
using FentaRel.Models;
using FentaRel.Services.Electrical;

namespace FentaRel.Services.Routing
{
    public sealed partial class TerminalDropRouteService
    {
        private readonly Document _doc;
        private const double Eps = 1e-6;
        private const double SizeTolIn = 0.0625;
        /// <summary>
        /// Converts the 1/16 inch size tolerance to feet, Revit's internal length unit: 0.0625 / 12
        /// ≈ 0.0052 ft.
        /// </summary>
        private const double LooseTolFt = SizeTolIn / 12.0;
        private const double GOOD = 0.999;
        private DropLog _log;
        private DropTrace _trace;
        /// <summary>
        /// The cap applies only when the log has a file path. Without one, every warning is shown.
        /// </summary>
        private const int MaxUiWarnings = 40;
        private const double FlexOverrunFt = 0.5;
        private const double ReducerLengthGuessFt = 2.0 / 3.0;
        private const double MaxStationShiftFt = 2.0;
        private const double RigidJoinTolFt = 1.0 / 64.0;
        private const double ShortStraightWarnFt = 1.0 / 6.0;
        private const string FitFailHead = "Revit could not fill the offset drop because ";
        private const string NeckTakenForFit = "the diffuser neck is already connected to ";
        private const string SizeRemedy =
            "If the ITM is product-listed, add the size to its product list in CADmep and reload the configuration; if it is generic, unlock its diameter dimension. Or set the fitting name override to an ITM that carries the size.";
        private const string LengthRemedy =
            "Straights need Length = Auto and unlocked (Fabrication_Field_Reference.md, section 1): unlock the Length dimension or take the straight off the product list in CADmep, reload the configuration, and re-run.";

        public TerminalDropRouteService(Document doc)
        {
            _doc = doc;
        }
        /// <summary>
        /// Returns early with only Error set if either document is null. Otherwise Ok is always
        /// true on return, even when terminals failed. Failures show up in Failed and in the
        /// composed Warnings.
        /// </summary>
        public RouteResult RunInteractive(Autodesk.Revit.UI.UIDocument uidoc, Options opt)
        {
            var result = new RouteResult();
            if (_doc == null)
            {
                result.Error = "No active document.";
                return result;
            }

            if (uidoc == null)
            {
                result.Error = "No active UI document.";
                return result;
            }

            opt = opt ?? new Options();
            // A fresh log is made per run, and its path is copied into the result before any
            // terminal is processed.
            _log = new DropLog();
            result.LogPath = _log.FilePath;
            _log.RunHeader(_doc, opt);
            var errors = new List<string>();
            var notes = new List<string>();
            var terminalFilter = new AirTerminalFilter();
            var ductFilter = new FabDuctFilter();
            // The loop ends only through a break: Esc at either pick, or a terminal pick that
            // throws anything else.
            while (true)
            {
                FamilyInstance terminal;
                try
                {
                    var tRef = uidoc.Selection.PickObject(Autodesk.Revit.UI.Selection.ObjectType.Element, terminalFilter,
                        "Pick an Air Terminal (Esc to finish)");
                    terminal = _doc.GetElement(tRef) as FamilyInstance;
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    result.Warnings.Add("Terminal pick failed: " + ex.Message);
                    break;
                }

                // A non-FamilyInstance pick re-prompts without counting a terminal.
                if (terminal == null)
                {
                    continue;
                }

                Reference dRef;
                FabricationPart main;
                XYZ tap;
                try
                {
                    dRef = uidoc.Selection.PickObject(Autodesk.Revit.UI.Selection.ObjectType.PointOnElement, ductFilter,
                        "Pick the tap point on the duct main (Esc to finish)");
                    tap = dRef.GlobalPoint;
                    main = _doc.GetElement(dRef.ElementId) as FabricationPart;
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // Esc at the tap pick ends the whole run, not just this terminal. The terminal
                    // already picked is dropped uncounted.
                    break;
                }
                catch (Exception ex)
                {
                    result.Warnings.Add("Tap-point pick failed: " + ex.Message);
                    // Other tap-pick errors add a warning and restart at a new terminal pick.
                    continue;
                }

                if (main == null || tap == null)
                {
                    continue;
                }

                // A terminal is counted only after both picks succeed.
                result.TerminalsProcessed++;
                var tid = terminal.Id.IntegerValueCompat();
                // These counts mark where this terminal's warnings and part ids begin, so they can
                // be sliced out or trimmed later.
                var warnBase = result.Warnings.Count;
                var partBase = result.CreatedPartIds.Count;
                var tr = new DropTrace
                {
                    TerminalId = tid,
                    MainId = main.Id.IntegerValueCompat(),
                    TapPoint = tap
                };
                _trace = tr;
                var terminalOk = false;
                string terminalErr = "";
                using (var t = new Transaction(_doc, "FentaRel: Drop to Air Terminal"))
                {
                    t.Start();
                    // The commit goes through the guard, and CommitOrThrow can still throw,
                    // turning a routed terminal into a failure.
                    var guard = RoutingFailurePreprocessor.Apply(t);
                    try
                    {
                        terminalOk = RouteOne(terminal, main, tap, opt, result, out terminalErr);
                    }
                    catch (Exception ex) when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException))
                    {
                        terminalOk = false;
                        terminalErr = "unexpected: " + ex.Message;
                    }

                    if (terminalOk)
                    {
                        try
                        {
                            guard.CommitOrThrow(t, "the terminal drop");
                            result.RoutesCreated++;
                        }
                        catch (Exception ex) when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException))
                        {
                            terminalOk = false;
                            terminalErr = ex.Message;
                        }
                    }

                    if (!terminalOk)
                    {
                        // Rollback happens only if the transaction is still open, because a failed
                        // commit attempt may already have ended it.
                        if (t.HasStarted() && !t.HasEnded())
                        {
                            t.RollBack();
                        }

                        result.Failed++;
                        // The rolled-back parts no longer exist, so their ids are cut. For
                        // example, with partBase 10 and a count of 14, the 4 ids from index 10 are
                        // removed.
                        if (result.CreatedPartIds.Count > partBase)
                        {
                            result.CreatedPartIds.RemoveRange(partBase, result.CreatedPartIds.Count - partBase);
                        }

                        if (!string.IsNullOrEmpty(terminalErr))
                        {
                            // The label is SKIP when the message contains "skipped" in any case,
                            // and FAIL otherwise.
                            var label = terminalErr.IndexOf("skipped", StringComparison.OrdinalIgnoreCase) >= 0
                                ? "SKIP"
                                : "FAIL";
                            errors.Add($"Terminal {tid}: {label}: {terminalErr}");
                        }
                    }
                }

                if (terminalOk && tr.NeckWarning.Length > 0)
                {
                    notes.Add(tr.NeckWarning);
                }

                // The rectangular neck note is computed only for terminals that committed.
                var neckTail = terminalOk ? RectNeckNoteAfterCommit(tr) : "";
                if (neckTail.Length > 0)
                {
                    notes.Add(neckTail);
                }

                // On failure, any recorded neck outcome is extended to say the rollback restored
                // it. A neck that was held by something but has no outcome is marked as left
                // unchanged.
                if (!terminalOk && tr.NeckOutcome.Length > 0)
                {
                    tr.NeckOutcome = tr.NeckOutcome + "; rolled back, the neck is as it was";
                }
                else if (!terminalOk && tr.NeckHeldBy.Length > 0)
                {
                    tr.NeckOutcome = "left as it was";
                }

                tr.Ok = terminalOk;
                tr.Error = terminalErr;
                // PartsCreated is zero on failure because this terminal's ids were trimmed above.
                tr.PartsCreated = terminalOk ? result.CreatedPartIds.Count - partBase : 0;
                // The per-terminal log gets the warnings added during this terminal plus the neck
                // notes. Those notes go into notes rather than Warnings, so they are appended
                // here.
                var termWarns = result.Warnings.Skip(warnBase).ToList();
                if (terminalOk && tr.NeckWarning.Length > 0)
                {
                    termWarns.Add(tr.NeckWarning);
                }

                if (neckTail.Length > 0)
                {
                    termWarns.Add(neckTail);
                }

                _log.Terminal(tr, termWarns);
                // The trace is cleared so the next terminal starts without it.
                _trace = null;
            }

            _log.RunFooter(result);
            var uiLines = result.Warnings;
            var logged = !string.IsNullOrEmpty(_log.FilePath);
            // For example, with a log and 55 warnings, 40 are shown and a line reports "15 more
            // warnings". Without a log, all 55 are shown and no such line is added.
            var showN = logged ? Math.Min(uiLines.Count, MaxUiWarnings) : uiLines.Count;
            // The composed list runs in this order: notes, then errors, then warnings.
            var badge = new List<string>(notes);
            badge.AddRange(errors);
            badge.AddRange(uiLines.Take(showN));
            var more = uiLines.Count - showN;
            if (more > 0)
            {
                badge.Add($"{more} more warning{(more == 1 ? "" : "s")}, see terminal-drops.log at {_log.FilePath}");
            }

            // The log path line is added only when a log file exists and there was a failure or
            // anything else to show.
            if ((result.Failed > 0 || badge.Count > 0) && logged)
            {
                badge.Add("Per-terminal details (level, buttons, sizes, outcome): " + _log.FilePath);
            }

            // The raw warnings are replaced by the composed list, so callers see notes and errors
            // here too.
            result.Warnings = badge;
            result.Ok = true;
            return result;
        }
    }
}
