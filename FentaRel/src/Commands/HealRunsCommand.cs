using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using FentaRel.Helpers;
using FentaRel.Services;

namespace FentaRel.Commands
{
    /// <summary>
    /// Heal Runs — closes small gaps between standard pipes or ducts that are collinear, of the
    /// same size and within 3 inches at their open ends, by extending one segment to meet the
    /// other and connecting the two ends.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class HealRunsCommand : IExternalCommand
    {
        private const double MaxGapFt = 3.0 / 12.0;
        // An end counts as on the other run's axis within 1/64 inch.
        private const double AxisToleranceFt = 1.0 / 64.0 / 12.0;

        public Result Execute(ExternalCommandData commandData, ref string message,
            ElementSet elements) =>
            RunInteractive(commandData?.Application, out message);

        public static Result RunInteractive(UIApplication uiapp, out string error)
        {
            error = null;
            if (!HudRepairCommands.TryGetProject(uiapp, mutation: true,
                    out UIDocument uidoc, out error))
                return Result.Failed;

            var doc = uidoc.Document;

            try
            {
                var confirm = new TaskDialog("Heal Runs")
                {
                    MainInstruction = "Bridge small collinear gaps between pipes and ducts?",
                    MainContent =
                        "Open ends of pipes or ducts that are collinear, of the same size and " +
                        "within 3 inches of each other are closed by extending one segment to " +
                        "meet the other. Undoable with Ctrl+Z.",
                    CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                    DefaultButton = TaskDialogResult.Yes,
                };
                if (confirm.Show() != TaskDialogResult.Yes) return Result.Cancelled;

                var runs = new FilteredElementCollector(doc).OfClass(typeof(Pipe)).Cast<MEPCurve>()
                    .Concat(new FilteredElementCollector(doc).OfClass(typeof(Duct)).Cast<MEPCurve>())
                    .Where(c => c.Location is LocationCurve lc && lc.Curve is Line)
                    .ToList();

                var openEnds = new List<Connector>();
                foreach (var run in runs)
                    openEnds.AddRange(ConnectorHelper.GetEndConnectors(run).Where(c => !c.IsConnected));

                // Every qualifying pair, nearest first; each end is healed at most once.
                var pairs = new List<(Connector Moving, Connector Target, double Gap)>();
                for (int i = 0; i < openEnds.Count; i++)
                    for (int j = i + 1; j < openEnds.Count; j++)
                    {
                        var a = openEnds[i];
                        var b = openEnds[j];
                        if (ConnectorHelper.IsOnSameElement(a, b) || a.Owner.GetType() != b.Owner.GetType()) continue;
                        double gap = ConnectorHelper.DistanceToSafe(a, b);
                        if (double.IsNaN(gap) || gap > MaxGapFt) continue;
                        if (!ConnectorHelper.IsShapeCompatible(a, b) || !Collinear(a, b)) continue;
                        pairs.Add((a, b, gap));
                    }

                int healed = 0, remaining = 0;
                var used = new HashSet<Connector>();
                using (var tx = new Transaction(doc, "FentaRel — Heal Runs"))
                {
                    tx.Start();
                    foreach (var pair in pairs.OrderBy(p => p.Gap))
                    {
                        if (used.Contains(pair.Moving) || used.Contains(pair.Target)) continue;
                        using (var sub = new SubTransaction(doc))
                        {
                            try
                            {
                                sub.Start();
                                Bridge(doc, pair.Moving, pair.Target);
                                sub.Commit();
                                used.Add(pair.Moving);
                                used.Add(pair.Target);
                                healed++;
                            }
                            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
                            catch
                            {
                                if (sub.HasStarted() && !sub.HasEnded()) sub.RollBack();
                                remaining++;
                            }
                        }
                    }
                    tx.Commit();
                }

                TaskDialog.Show("Heal Runs",
                    $"Open ends scanned: {openEnds.Count}\n" +
                    $"Gaps healed:       {healed}\n" +
                    $"Gaps remaining:    {remaining}");
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return Result.Failed;
            }
        }

        // Both runs are parallel and b lies on a's axis beyond a's open end.
        private static bool Collinear(Connector a, Connector b)
        {
            var lineA = (Line)((LocationCurve)a.Owner.Location).Curve;
            var lineB = (Line)((LocationCurve)b.Owner.Location).Curve;
            XYZ dir = lineA.Direction.Normalize();
            if (Math.Abs(dir.DotProduct(lineB.Direction.Normalize())) < 0.9999) return false;
            XYZ offset = b.Origin - a.Origin;
            double along = offset.DotProduct(dir);
            if (offset.DistanceTo(dir.Multiply(along)) > AxisToleranceFt) return false;
            // Each open end faces the other, so the two runs do not overlap.
            return offset.DotProduct(a.Origin - FarEnd(lineA, a.Origin)) >= 0
                && offset.DotProduct(b.Origin - FarEnd(lineB, b.Origin)) <= 0;
        }

        private static XYZ FarEnd(Line line, XYZ end)
        {
            XYZ p0 = line.GetEndPoint(0), p1 = line.GetEndPoint(1);
            return p0.DistanceTo(end) < p1.DistanceTo(end) ? p1 : p0;
        }

        // Extends the moving end's run to the target end, then connects the two ends.
        private static void Bridge(Document doc, Connector moving, Connector target)
        {
            var location = (LocationCurve)moving.Owner.Location;
            var line = (Line)location.Curve;
            XYZ p0 = line.GetEndPoint(0), p1 = line.GetEndPoint(1);
            location.Curve = p0.DistanceTo(moving.Origin) < p1.DistanceTo(moving.Origin)
                ? Line.CreateBound(target.Origin, p1)
                : Line.CreateBound(p0, target.Origin);
            doc.Regenerate();
            var end = ConnectorHelper.NearestConnector(ConnectorHelper.GetEndConnectors(moving.Owner), target.Origin);
            if (end == null || !ConnectorHelper.IsCoincidentTo(end, target))
                throw new InvalidOperationException("The extended end did not reach the other run.");
            end.ConnectTo(target);
        }
    }
}
