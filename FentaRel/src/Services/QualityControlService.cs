/*
 * Scans the open Revit document for four kinds of MEP problems (open end connectors, fabrication
 * services that differ across a connection, elements sitting just off a level, and spans longer
 * than the hanger rules allow) and appends each finding to a QCReport as a QCIssue. RunAllChecks
 * creates one report and passes it through the checks in a fixed order, but each check can also be
 * called alone to add to a caller's report. The span check and the span repair both go through the
 * HangerService built in the constructor, so they use the same hanger settings. Revit lengths are
 * in feet, and the messages show them in inches by multiplying by 12.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Fabrication;
using FentaRel.Helpers;
using FentaRel.Models;

namespace FentaRel.Services
{
    public class QualityControlService
    {
        private readonly Document       _doc;
        /// <summary>
        /// Built once per service instance from the same document and settings, so the span check
        /// and the span fix agree on the maximum lengths.
        /// </summary>
        private readonly HangerService  _hangerSvc;

        public QualityControlService(Document doc, HangerSettings hangerCfg)
        {
            _doc       = doc;
            _hangerSvc = new HangerService(doc, hangerCfg);
        }

        // ------------------------------------------------------------------
        // Run all checks
        // ------------------------------------------------------------------

        public QCReport RunAllChecks()
        {
            // Issues collect in call order: connector errors first, then service warnings,
            // elevation warnings and span errors.
            var report = new QCReport();
            CheckBrokenConnectors(report);
            CheckMismatchedServices(report);
            CheckWrongElevations(report);
            CheckUnsupportedLengths(report);
            return report;
        }

        // ------------------------------------------------------------------
        // Individual checks
        // ------------------------------------------------------------------

        public void CheckBrokenConnectors(QCReport report)
        {
            var elements = ElementHelper.GetAllMEPElements(_doc);
            foreach (var elem in elements)
            {
                // Elements that are not curves, family instances with an MEP model, or fabrication
                // parts give null here and are skipped.
                var cm = GetConnectorManager(elem);
                if (cm == null) continue;
                foreach (Connector c in cm.Connectors)
                {
                    // Only End connectors that are unconnected are reported, so an open end
                    // connector produces an issue here.
                    if (c.ConnectorType == ConnectorType.End && !c.IsConnected)
                    {
                        report.Issues.Add(new QCIssue
                        {
                            IssueType  = QCIssueType.BrokenConnector,
                            Severity   = QCSeverity.Error,
                            ElementId  = elem.Id,
                            Description = $"Open connector at {FormatPt(c.Origin)}",
                            Suggestion  = "Connect to an adjacent element or cap the end.",
                            CanAutoFix  = false
                        });
                    }
                }
            }
        }

        public void CheckMismatchedServices(QCReport report)
        {
            var parts  = ElementHelper.GetAllFabricationParts(_doc);
            // May be null when the document has no fabrication configuration; the names below then
            // fall back to the numeric service id.
            var fabCfg = GetFabConfig();

            foreach (FabricationPart fp in parts)
            {
                var cm = fp.ConnectorManager;
                if (cm == null) continue;
                foreach (Connector c in cm.Connectors)
                {
                    if (!c.IsConnected) continue;
                    foreach (Connector refC in c.AllRefs)
                    {
                        // Skips any reference whose owner is the part itself, so only other
                        // elements are compared.
                        if (refC.Owner.Id == fp.Id) continue;
                        if (!(refC.Owner is FabricationPart neighbor)) continue;
                        // The check runs from each part's own connectors, so when both parts of a
                        // mismatched pair are collected, one warning is raised on each of them.
                        if (neighbor.ServiceId != fp.ServiceId)
                        {
                            var svcName1 = fabCfg?.GetService(fp.ServiceId)?.Name ?? fp.ServiceId.ToString();
                            var svcName2 = fabCfg?.GetService(neighbor.ServiceId)?.Name ?? neighbor.ServiceId.ToString();
                            report.Issues.Add(new QCIssue
                            {
                                IssueType   = QCIssueType.MismatchedService,
                                Severity    = QCSeverity.Warning,
                                ElementId   = fp.Id,
                                Description = $"Service mismatch: \"{svcName1}\" connected to \"{svcName2}\"",
                                Suggestion  = "Verify intended service transition or swap one part's service.",
                                CanAutoFix  = false
                            });
                        }
                    }
                }
            }
        }

        public void CheckWrongElevations(QCReport report)
        {
            var levels = new FilteredElementCollector(_doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(l => l.Elevation)
                .ToList();

            // Without any level there is nothing to measure against, so the check adds nothing.
            if (!levels.Any()) return;

            var elements = ElementHelper.GetAllMEPElements(_doc);
            foreach (var elem in elements)
            {
                var bb = elem.get_BoundingBox(null);
                if (bb == null) continue;
                // The element's height is taken as the middle of its bounding box, e.g. Min.Z 9.8
                // and Max.Z 10.2 give 10.0 ft.
                double elemElev = (bb.Min.Z + bb.Max.Z) * 0.5;

                // find nearest level
                var nearest = levels.OrderBy(l => Math.Abs(l.Elevation - elemElev)).First();
                double offset = Math.Abs(elemElev - nearest.Elevation);

                // Offsets of 3" or less and of 6" or more are not reported, e.g. an element at
                // 10.3 ft near a 10.0 ft level is off by 0.3 ft (3.6") and is flagged.
                if (offset > 0.25 && offset < 0.5) // more than 3" off but less than 6"
                {
                    report.Issues.Add(new QCIssue
                    {
                        IssueType   = QCIssueType.WrongElevation,
                        Severity    = QCSeverity.Warning,
                        ElementId   = elem.Id,
                        Description = $"Elevation {elemElev * 12:F1}\" is {offset * 12:F1}\" off level \"{nearest.Name}\"",
                        Suggestion  = $"Adjust to level elevation: {nearest.Elevation * 12:F1}\"",
                        CanAutoFix  = false
                    });
                }
            }
        }

        public void CheckUnsupportedLengths(QCReport report)
        {
            var curves      = ElementHelper.GetAllMEPCurves(_doc);
            var unsupported = _hangerSvc.FindUnsupportedLengths(curves);
            // Each tuple carries the element, its allowed maximum span and its measured span, both
            // in feet; the suggestion text uses feet while the description uses inches.
            foreach (var (elem, maxFt, spanFt) in unsupported)
            {
                report.Issues.Add(new QCIssue
                {
                    IssueType   = QCIssueType.UnsupportedLength,
                    Severity    = QCSeverity.Error,
                    ElementId   = elem.Id,
                    Description = $"Span {spanFt * 12:F1}\" exceeds max {maxFt * 12:F1}\" for this size.",
                    Suggestion  = $"Split at {maxFt:F1}' intervals or add a hanger.",
                    CanAutoFix  = true
                });
            }
        }

        // ------------------------------------------------------------------
        // Auto-fix helpers
        // ------------------------------------------------------------------

        /// <summary>
        /// Split duct/pipe at the max support length and place hangers at split points.
        /// Returns number of issues fixed.
        /// </summary>
        public int FixUnsupportedLengths(
            IList<QCIssue> issues, double overrideLengthFeet = 0)
        {
            // We need the actual elements, not the issues, because hanger placement
            // requires MEPCurve objects.  Match IDs back to elements.
            var unsupportedElements = issues
                .Where(i => i.IssueType == QCIssueType.UnsupportedLength && i.CanAutoFix && !i.IsFixed)
                .Select(i => _doc.GetElement(i.ElementId))
                .Where(e => e != null)
                .ToList();

            // Spans are worked out again from the current model instead of being read from the
            // issue text; stored ids whose elements no longer exist were already dropped by the
            // null filter.
            var resolved = _hangerSvc.FindUnsupportedLengths(unsupportedElements);
            // The returned count comes from HangerService and is what this method returns, not the
            // number of issues marked below.
            int fixed_   = _hangerSvc.FixUnsupportedLengths(resolved, overrideLengthFeet);

            // Every auto-fixable span issue in the list is marked fixed after the hanger call,
            // including ones that were already marked.
            foreach (var issue in issues.Where(
                i => i.IssueType == QCIssueType.UnsupportedLength && i.CanAutoFix))
                issue.IsFixed = true;

            return fixed_;
        }

        // ------------------------------------------------------------------
        // Private helpers
        // ------------------------------------------------------------------

        private ConnectorManager GetConnectorManager(Element elem)
        {
            if (elem is MEPCurve mep)       return mep.ConnectorManager;
            // A family instance without an MEP model yields null through the null-conditional.
            if (elem is FamilyInstance fi)  return fi.MEPModel?.ConnectorManager;
            if (elem is FabricationPart fp) return fp.ConnectorManager;
            return null;
        }

        private FabricationConfiguration GetFabConfig()
        {
            // Any exception from Revit is swallowed and reported as null, which the service check
            // treats as "no names available".
            try { return FabricationConfiguration.GetFabricationConfiguration(_doc); }
            catch { return null; }
        }

        /// <summary>
        /// Converts feet to inches with one decimal, e.g. (1.5, 0, 10) becomes (18.0", 0.0",
        /// 120.0").
        /// </summary>
        private static string FormatPt(XYZ p)
            => $"({p.X * 12:F1}\", {p.Y * 12:F1}\", {p.Z * 12:F1}\")";
    }
}
