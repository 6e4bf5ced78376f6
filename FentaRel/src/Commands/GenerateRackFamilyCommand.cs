using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Helpers;
using TaskDialog = Autodesk.Revit.UI.TaskDialog;

namespace FentaRel.Commands
{
    /// <summary>
    /// Builds a starter rack family (.rfa) from the Generic Model template: reference planes for
    /// the strut ends, its centerline and each slot, the rack parameters Pipe Rack Settings and
    /// PipeRackService read (Distance between Clamps locked to Channel Length / (clamps - 1)), and
    /// a text note saying what to model. Pipe Rack has 12 slots; Multitrade Rack 8, each with a
    /// Type parameter.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class GenerateRackFamilyCommand : IExternalCommand
    {
        // Starting Channel Length (ft) the planes are laid out for.
        const double ChannelLength = 3.0;

        public Result Execute(ExternalCommandData commandData,
                              ref string message,
                              ElementSet elements)
        {
            var app = commandData.Application.Application;

            var dlg = new TaskDialog("Rack Family Template")
            {
                MainInstruction = "Which rack family skeleton?",
                CommonButtons = TaskDialogCommonButtons.Cancel
            };
            dlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Pipe Rack", "12 slots");
            dlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Multitrade Rack", "8 slots, per-slot Type parameter");
            var choice = dlg.Show();
            if (choice != TaskDialogResult.CommandLink1 && choice != TaskDialogResult.CommandLink2)
                return Result.Cancelled;
            bool multitrade = choice == TaskDialogResult.CommandLink2;
            string flavor = multitrade ? "Multitrade Rack" : "Pipe Rack";
            int slots = multitrade ? 8 : 12;

            string path;
            using (var save = new SaveFileDialog
            {
                Title = "Save Rack Family",
                Filter = "Revit family (*.rfa)|*.rfa",
                FileName = flavor + ".rfa"
            })
            {
                if (save.ShowDialog(new RevitWindowHandle(commandData.Application.MainWindowHandle)) != DialogResult.OK)
                    return Result.Cancelled;
                path = save.FileName;
            }

            Document fam = null;
            try
            {
                fam = app.NewFamilyDocument(Path.Combine(app.FamilyTemplatePath, "Generic Model.rft"));
                var plan = new FilteredElementCollector(fam).OfClass(typeof(ViewPlan)).Cast<ViewPlan>().First();
                using (Transaction t = new Transaction(fam, "FentaRel — Generate Rack Family"))
                {
                    t.Start();

                    Plane(fam, plan, "Strut Left End", new XYZ(0, -1, 0), new XYZ(0, 1, 0));
                    Plane(fam, plan, "Strut Right End", new XYZ(ChannelLength, -1, 0), new XYZ(ChannelLength, 1, 0));
                    Plane(fam, plan, "Strut Centerline", new XYZ(-1, 0, 0), new XYZ(ChannelLength + 1, 0, 0));
                    for (int i = 1; i <= slots; i++)
                    {
                        double x = (i - 1) * ChannelLength / (slots - 1);
                        Plane(fam, plan, "Slot " + i, new XYZ(x, -0.5, 0), new XYZ(x, 0.5, 0));
                    }

                    FamilyManager fm = fam.FamilyManager;
                    fm.AddParameter("Channel Length", GroupTypeId.Geometry, SpecTypeId.Length, false);
                    fm.AddParameter("No. of Clamps_Max.12", GroupTypeId.Geometry, SpecTypeId.Int.Integer, false);
                    var spacing = fm.AddParameter("Distance between Clamps", GroupTypeId.Geometry, SpecTypeId.Length, false);
                    fm.SetFormula(spacing, "Channel Length / (No. of Clamps_Max.12 - 1)");
                    fm.AddParameter("Insulation Thickness", GroupTypeId.Geometry, SpecTypeId.Length, true);
                    for (int i = 1; i <= slots; i++)
                    {
                        fm.AddParameter("Pipe " + i + " Diameter", GroupTypeId.Geometry, SpecTypeId.Length, false);
                        if (multitrade) fm.AddParameter("Slot " + i + " Type", GroupTypeId.Data, SpecTypeId.String.Text, false);
                    }

                    TextNote.Create(fam, plan.Id, new XYZ(0, -2, 0),
                        $"FentaRel {flavor} skeleton ({slots} slots).\n" +
                        "Draw the strut extrusion from Strut Left End to Strut Right End, centered on Strut Centerline, " +
                        "lock its ends to those planes and label the end-to-end dimension Channel Length.\n" +
                        "Draw a clamp extrusion at each Slot N plane sized by Pipe N Diameter + Insulation Thickness; " +
                        "label the slot-to-slot dimensions Distance between Clamps (it follows Channel Length / (No. of Clamps_Max.12 - 1))." +
                        (multitrade ? "\nSet Slot N Type to the trade each slot carries." : ""),
                        fam.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType));

                    t.Commit();
                }
                fam.SaveAs(path, new SaveAsOptions { OverwriteExistingFile = true });

                TaskDialog.Show("Rack Family Template",
                    $"Saved the {flavor} skeleton ({slots} slots) to:\n{path}\n\n" +
                    "Open it in the Family Editor to model the strut and clamp geometry.");
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
            finally
            {
                fam?.Close(false);
            }
        }

        static void Plane(Document fam, ViewPlan plan, string name, XYZ bubbleEnd, XYZ freeEnd) =>
            fam.FamilyCreate.NewReferencePlane(bubbleEnd, freeEnd, XYZ.BasisZ, plan).Name = name;
    }
}
