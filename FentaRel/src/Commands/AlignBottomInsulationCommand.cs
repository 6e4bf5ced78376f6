using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using FentaRel.Helpers;
using FentaRel.Services;
using FentaRel.Services.Hangers;
using Form = System.Windows.Forms.Form;
using Point = System.Drawing.Point;
using TaskDialog = Autodesk.Revit.UI.TaskDialog;
using UITheme = FentaRel.Helpers.UITheme;

namespace FentaRel.Commands
{
    /// <summary>
    /// Align Bottom — moves picked fab parts, pipes or ducts vertically by their
    /// bottom-of-insulation: all to one elevation, or stacked from it with an even gap.
    /// Connections to elements outside the picks are disconnected before the move; Route and
    /// Fill is requested afterwards so those gaps can be healed interactively.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class AlignBottomInsulationCommand : IExternalCommand
    {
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
                var picks = uidoc.Selection.GetElementIds()
                                 .Select(id => doc.GetElement(id))
                                 .Where(IsAlignable)
                                 .ToList();
                if (picks.Count == 0)
                {
                    try
                    {
                        picks = uidoc.Selection
                            .PickObjects(ObjectType.Element, new AlignableFilter(),
                                "Select fab parts, pipes or ducts to align by bottom of insulation. " +
                                "Press Finish when done.")
                            .Select(r => doc.GetElement(r))
                            .Where(IsAlignable)
                            .ToList();
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        return Result.Cancelled;
                    }
                }
                if (picks.Count == 0) return Result.Cancelled;

                // Bottom and top of insulation of each pick, lowest first.
                var spans = picks.Select(e => (Element: e, Span: InsulatedSpan(e)))
                                 .Where(x => x.Span.HasValue)
                                 .OrderBy(x => x.Span.Value.Bottom)
                                 .ToList();
                if (spans.Count == 0)
                {
                    error = "The picked elements have no readable extents.";
                    return Result.Failed;
                }

                bool stack;
                double targetZ, gapFt;
                using (var dialog = new AlignBottomDialog(spans[0].Span.Value.Bottom))
                {
                    if (dialog.ShowDialog() != DialogResult.OK) return Result.Cancelled;
                    stack = dialog.Stack;
                    targetZ = dialog.ElevationFt;
                    gapFt = dialog.GapInches / 12.0;
                }

                var pickedIds = new HashSet<ElementId>(spans.Select(x => x.Element.Id));
                int moved = 0, disconnected = 0;
                using (var tx = new Transaction(doc, "FentaRel — Align Bottom of Insulation"))
                {
                    tx.Start();
                    foreach (var x in spans)
                        foreach (var c in ConnectorHelper.GetConnectors(x.Element))
                            foreach (var other in c.AllRefs.OfType<Connector>().ToList())
                                if (other.Owner != null && !pickedIds.Contains(other.Owner.Id)
                                    && other.Owner.Id != x.Element.Id && !(other.Owner is InsulationLiningBase) && !(other.Owner is MEPSystem))
                                {
                                    c.DisconnectFrom(other);
                                    disconnected++;
                                }

                    double nextBottom = targetZ;
                    foreach (var x in spans)
                    {
                        var span = x.Span.Value;
                        double dz = nextBottom - span.Bottom;
                        if (Math.Abs(dz) > 1e-9)
                        {
                            ElementTransformUtils.MoveElement(doc, x.Element.Id, new XYZ(0, 0, dz));
                            moved++;
                        }
                        if (stack) nextBottom += span.Top - span.Bottom + gapFt;
                    }
                    tx.Commit();
                }

                string note = "";
                if (disconnected > 0)
                {
                    var routeAndFill = FabricationCommandLauncher.RequestRouteAndFill(uiapp);
                    note = (bool?)routeAndFill?["ok"] == true
                        ? "\n\nRoute and Fill was requested to heal the disconnected ends."
                        : "\n\n" + ((string)routeAndFill?["error"] ?? "Route and Fill could not be requested.");
                }
                TaskDialog.Show("Align Bottom",
                    $"Elements moved:        {moved}\n" +
                    $"Connections released:  {disconnected}" + note);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return Result.Failed;
            }
        }

        private static bool IsAlignable(Element e) =>
            (e is FabricationPart fp && !fp.IsAHanger()) || e is Pipe || e is Duct;

        // Bottom and top of the element's extents widened by its insulation thickness.
        private static (double Bottom, double Top)? InsulatedSpan(Element e)
        {
            var box = e.get_BoundingBox(null);
            if (box == null) return null;
            double thickness = 0;
            try { thickness = TrapezeInsulation.Thickness(e); } catch { }
            return (box.Min.Z - thickness, box.Max.Z + thickness);
        }

        private sealed class AlignableFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem) => IsAlignable(elem);
            public bool AllowReference(Reference reference, XYZ position) => true;
        }

        /// <summary>Mode, elevation (ft) and stacking gap (in); read once DialogResult is OK.</summary>
        private sealed class AlignBottomDialog : Form
        {
            public bool Stack { get; private set; }
            public double ElevationFt { get; private set; }
            public double GapInches { get; private set; }

            public AlignBottomDialog(double lowestBottomFt)
            {
                Text            = "Align Bottom of Insulation";
                Size            = new Size(360, 250);
                FormBorderStyle = FormBorderStyle.FixedDialog;
                StartPosition   = FormStartPosition.CenterScreen;
                MaximizeBox = false; MinimizeBox = false;
                BackColor   = UITheme.Background;

                var snap = new RadioButton { Text = "Snap all to same Z", Checked = true, Location = new Point(12, 12), Size = new Size(320, 22) };
                var stack = new RadioButton { Text = "Stack with even gap", Location = new Point(12, 36), Size = new Size(320, 22) };
                var lblZ = new Label { Text = "Bottom of insulation elevation (ft):", Location = new Point(12, 70), Size = new Size(220, 18) };
                var txtZ = new TextBox { Text = lowestBottomFt.ToString("0.###", CultureInfo.InvariantCulture), Location = new Point(236, 67), Size = new Size(96, 24) };
                var lblGap = new Label { Text = "Gap between insulation (in):", Location = new Point(12, 104), Size = new Size(220, 18) };
                var txtGap = new TextBox { Text = "1", Location = new Point(236, 101), Size = new Size(96, 24), Enabled = false };
                stack.CheckedChanged += (s, e) => txtGap.Enabled = stack.Checked;

                var ok  = UITheme.PrimaryBtn("OK",     12,  150, 80, 28);
                var can = UITheme.SecondaryBtn("Cancel", 100, 150, 80, 28);
                ok.Click += (s, e) =>
                {
                    // Both numbers are read in the invariant culture; a bad entry keeps the dialog
                    // open.
                    if (!double.TryParse(txtZ.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double z)
                        || double.IsNaN(z) || double.IsInfinity(z)) { txtZ.Focus(); return; }
                    double gap = 0;
                    if (stack.Checked && (!double.TryParse(txtGap.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out gap)
                        || double.IsNaN(gap) || double.IsInfinity(gap) || gap < 0)) { txtGap.Focus(); return; }
                    Stack = stack.Checked;
                    ElevationFt = z;
                    GapInches = gap;
                    DialogResult = DialogResult.OK;
                    Close();
                };
                can.Click += (s, e) =>
                {
                    DialogResult = DialogResult.Cancel;
                    Close();
                };

                Controls.AddRange(new Control[] { snap, stack, lblZ, txtZ, lblGap, txtGap, ok, can });
                UITheme.Apply(this);
            }
        }
    }
}
