/*
 * Turns a user selection into a fabrication-check report and later applies the fixable results.
 * Run keeps only ids whose elements pass the configured scope and splits them into fabrication
 * parts and plain duct or duct-fitting elements. When auto-conversion is on it adds an
 * informational row for each plain element, then appends SMACNA-engine issues per part and
 * clash-engine issues across all parts, numbering every row in order. ApplyFixes walks that same
 * report afterwards, routes each eligible issue by type to a SmacnaEngine fix method, and records
 * the outcome on the issue and on the report counters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.Models;

namespace FentaRel.Services
{
    /// <summary>
    /// Top-level coordinator for the Magic Fab Tool. Maps the user scope to a list of
    /// elements, dispatches checks/fixes through the engines, and aggregates a report.
    /// </summary>
    public class MagicOrchestrator
    {
        /// <summary>
        /// Every element lookup in Run, ApplyFixes and the filters resolves ids against this
        /// document, so issue ElementIds must belong to it.
        /// </summary>
        private readonly Document _doc;
        private readonly MagicSettings _settings;
        private readonly SmacnaEngine _smacna;
        private readonly MagicClashEngine _clash;

        public MagicOrchestrator(Document doc, MagicSettings settings)
        {
            _doc      = doc ?? throw new ArgumentNullException(nameof(doc));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            // Both engines are created once here and reused by every Run and ApplyFixes call on
            // this instance.
            _smacna   = new SmacnaEngine(settings.Smacna);
            _clash    = new MagicClashEngine(doc, settings.Clashes);
        }

        /// <summary>Detection-only pass: classifies selected elements and returns the report.</summary>
        public MagicReport Run(IList<ElementId> selectedIds)
        {
            var sw = Stopwatch.StartNew();
            var report = new MagicReport();
            // One counter spans all three issue sources, so RowIndex runs 0, 1, 2 in report order:
            // with two queued non-ITM rows numbered 0 and 1, the first SMACNA issue gets 2.
            int rowIdx = 0;

            // A null or empty selection returns an empty report with only Elapsed set; every count
            // keeps its default.
            if (selectedIds == null || selectedIds.Count == 0)
            {
                sw.Stop();
                report.Elapsed = sw.Elapsed;
                return report;
            }

            // Ids whose element is missing or has no category are dropped here, because
            // MatchesScope returns false for them.
            var allElements = selectedIds
                .Where(id => MatchesScope(_doc.GetElement(id)))
                .ToList();

            // A FabricationPart goes only into itms, and another element goes into nonItms only if
            // its category is duct or duct fitting. Anything else in scope, such as a pipe under
            // AllMEP, is in neither list and is not counted in ElementsScanned.
            var itms    = FilterToFabricationParts(allElements);
            var nonItms = FilterToConvertibleDucts(allElements);
            report.ITMsFound      = itms.Count;
            report.NonITMsFound   = nonItms.Count;
            report.ElementsScanned = itms.Count + nonItms.Count;

            // Plain duct elements produce rows only when AutoConvertNonITM is on. Each row is
            // informational, marked Skipped and not auto-fixable, so ApplyFixes never touches it.
            if (this._settings.Conversion.AutoConvertNonITM && nonItms.Any())
            {
                foreach (var n in nonItms)
                {
                    report.Issues.Add(new MagicIssue
                    {
                        RowIndex           = rowIdx++,
                        ElementId          = n.Id,
                        ElementDescription = $"{n.Category?.Name ?? "Element"} [{n.Id.Value}]",
                        IssueType          = MagicIssueType.MinStraight,
                        Severity           = MagicIssueSeverity.Info,
                        Description        = "Non-ITM element queued for conversion (not yet implemented).",
                        SuggestedFix       = "Convert manually via Parts Mapper.",
                        CanAutoFix         = false,
                        FixStatus          = MagicFixStatus.Skipped,
                        FixNote            = "Auto-conversion not implemented in this build.",
                    });
                }
            }

            foreach (var part in itms)
            {
                // A null result from the engine is treated as no issues for that part.
                var issues = _smacna.CheckPart(part);
                if (issues == null) continue;
                foreach (var i in issues) { i.RowIndex = rowIdx++; report.Issues.Add(i); }
            }
            // Every non-clash row so far is counted here, including the informational non-ITM rows
            // added above.
            report.SmacnaIssueCount = report.Issues.Count(i => i.IssueType != MagicIssueType.Clash);

            // Clash detection runs once over the whole part list rather than per part, and is
            // skipped when no fabrication parts were found.
            if (itms.Any())
            {
                var clashIssues = _clash.DetectClashes(itms);
                if (clashIssues != null)
                {
                    foreach (var i in clashIssues) { i.RowIndex = rowIdx++; report.Issues.Add(i); }
                }
            }
            // This is counted over the whole list, so it equals the number of clash rows just
            // appended.
            report.ClashIssueCount = report.Issues.Count(i => i.IssueType == MagicIssueType.Clash);

            sw.Stop();
            report.Elapsed = sw.Elapsed;
            return report;
        }

        /// <summary>
        /// Apply fixes for issues that CanAutoFix. Caller wraps this in a Revit transaction.
        /// Returns the number of successfully applied fixes.
        /// </summary>
        public int ApplyFixes(MagicReport report)
        {
            // A null report yields zero and nothing is changed.
            if (report == null) return 0;
            int applied = 0;

            foreach (var issue in report.Issues)
            {
                // Only auto-fixable issues that have not been attempted are tried, so a second
                // ApplyFixes call on the same report does not retry Applied or Failed issues.
                if (!issue.CanAutoFix) continue;
                if (issue.FixStatus != MagicFixStatus.NotAttempted) continue;

                try
                {
                    var status = TryApplyFix(issue);
                    issue.FixStatus = status ? MagicFixStatus.Applied : MagicFixStatus.Failed;
                    if (issue.FixStatus == MagicFixStatus.Applied)
                    {
                        applied++;
                        report.FixedCount++;
                    }
                    else
                    {
                        report.FailedCount++;
                        // Any note TryApplyFix already wrote, such as the no-handler message, is
                        // kept; the generic text is used only when no note is set.
                        issue.FixNote = issue.FixNote ?? "Fix method returned false.";
                    }
                }
                catch (Exception ex)
                {
                    // An exception fails just this issue, with the exception message as its note,
                    // and the loop moves on to the next issue.
                    issue.FixStatus = MagicFixStatus.Failed;
                    issue.FixNote   = ex.Message;
                    report.FailedCount++;
                }
            }
            return applied;
        }

        // -------------------- helpers --------------------

        private bool TryApplyFix(MagicIssue issue)
        {
            // Issues on elements that no longer exist or are not fabrication parts fail without
            // reaching the engine.
            var elem = _doc.GetElement(issue.ElementId) as FabricationPart;
            if (elem == null) return false;

            switch (issue.IssueType)
            {
                case MagicIssueType.TransitionAngle:
                case MagicIssueType.TransitionLength:
                case MagicIssueType.TransitionSizeRate:
                    // Each case succeeds only when the engine reports Applied; any other fix
                    // status becomes false and the issue is counted as failed.
                    return _smacna.TryFixTransition(elem) == MagicFixStatus.Applied;

                // Offset issues go to the elbow fixer, the same as ElbowRadius.
                case MagicIssueType.OffsetAngle:
                case MagicIssueType.OffsetLegLength:
                    return _smacna.TryFixElbow(elem) == MagicFixStatus.Applied;

                case MagicIssueType.ElbowRadius:
                    return _smacna.TryFixElbow(elem) == MagicFixStatus.Applied;

                default:
                    // ApplyFixes keeps this note instead of writing its generic message.
                    issue.FixNote = $"No auto-fix handler for issue type {issue.IssueType}.";
                    return false;
            }
        }

        private IList<FabricationPart> FilterToFabricationParts(IList<ElementId> ids)
        {
            var list = new List<FabricationPart>();
            foreach (var id in ids)
            {
                // The only test is the element's type, with no category check, so a fabrication
                // part of any category is included.
                if (_doc.GetElement(id) is FabricationPart fp) list.Add(fp);
            }
            return list;
        }

        private IList<Element> FilterToConvertibleDucts(IList<ElementId> ids)
        {
            var list = new List<Element>();
            foreach (var id in ids)
            {
                var el = _doc.GetElement(id);
                // Fabrication parts are excluded first, so no element lands in both lists.
                if (el is FabricationPart) continue;
                // Duct and duct fitting categories.
                var cat = el?.Category?.Id;
                if (cat == null) continue;
                // The category id's integer value is cast to BuiltInCategory; only the two duct
                // values are accepted.
                var bic = (BuiltInCategory)cat.Value;
                if (bic == BuiltInCategory.OST_DuctCurves || bic == BuiltInCategory.OST_DuctFitting)
                {
                    list.Add(el);
                }
            }
            return list;
        }

        private bool MatchesScope(Element elem)
        {
            // Null elements and elements without a category fall outside every scope, including
            // the default case.
            if (elem == null) return false;
            var cat = elem.Category?.Id;
            if (cat == null) return false;
            var bic = (BuiltInCategory)cat.Value;

            // A plain duct passes DuctsOnly, while a plain duct fitting passes only
            // DuctsAndFittings, AllMEP or OnlyNonITMs; a scope value not listed here accepts any
            // element that has a category.
            switch (_settings.Scope)
            {
                case MagicSelectionScope.DuctsOnly:
                    return bic == BuiltInCategory.OST_DuctCurves || bic == BuiltInCategory.OST_FabricationDuctwork;
                case MagicSelectionScope.DuctsAndFittings:
                    return bic == BuiltInCategory.OST_DuctCurves
                        || bic == BuiltInCategory.OST_DuctFitting
                        || bic == BuiltInCategory.OST_FabricationDuctwork;
                case MagicSelectionScope.AllMEP:
                    return IsMepCategory(bic);
                case MagicSelectionScope.OnlyITMs:
                    // This is purely a type test, so fabrication parts of any category pass.
                    return elem is FabricationPart;
                case MagicSelectionScope.OnlyNonITMs:
                    return !(elem is FabricationPart) && IsMepCategory(bic);
                default:
                    return true;
            }
        }

        /// <summary>
        /// A fixed category list shared by AllMEP and OnlyNonITMs; any category not listed here
        /// counts as non-MEP.
        /// </summary>
        private static bool IsMepCategory(BuiltInCategory bic)
        {
            switch (bic)
            {
                case BuiltInCategory.OST_DuctCurves:
                case BuiltInCategory.OST_DuctFitting:
                case BuiltInCategory.OST_PipeCurves:
                case BuiltInCategory.OST_PipeFitting:
                case BuiltInCategory.OST_Conduit:
                case BuiltInCategory.OST_CableTray:
                case BuiltInCategory.OST_ConduitFitting:
                case BuiltInCategory.OST_CableTrayFitting:
                case BuiltInCategory.OST_FabricationDuctwork:
                case BuiltInCategory.OST_FabricationPipework:
                case BuiltInCategory.OST_FabricationContainment:
                case BuiltInCategory.OST_PlumbingFixtures:
                case BuiltInCategory.OST_MechanicalEquipment:
                    return true;
            }
            return false;
        }
    }
}
