using System;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Helpers;
using FentaRel.Services;
using Form = System.Windows.Forms.Form;

namespace FentaRel.Commands
{
    /// <summary>
    /// Asks for a name, group, data type and categories, then adds the shared
    /// parameter to the FentaRel shared-params file and binds it.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class AddCustomParameterCommand : IExternalCommand
    {
        private static readonly (string Label, ForgeTypeId Type)[] DataTypes =
        {
            ("Text", SpecTypeId.String.Text),
            ("Number", SpecTypeId.Number),
            ("Length", SpecTypeId.Length),
            ("Yes/No", SpecTypeId.Boolean.YesNo),
        };

        private static readonly (string Label, BuiltInCategory Category, bool Checked)[] Categories =
        {
            ("Fabrication Pipework", BuiltInCategory.OST_FabricationPipework, true),
            ("Fabrication Ductwork", BuiltInCategory.OST_FabricationDuctwork, true),
            ("Pipe Fittings", BuiltInCategory.OST_PipeFitting, true),
            ("Pipe Accessories", BuiltInCategory.OST_PipeAccessory, true),
            ("Duct Fittings", BuiltInCategory.OST_DuctFitting, true),
            ("Duct Accessories", BuiltInCategory.OST_DuctAccessory, true),
            ("Fabrication Hangers", BuiltInCategory.OST_FabricationHangers, false),
            ("Fabrication Containment", BuiltInCategory.OST_FabricationContainment, false),
            ("Pipes", BuiltInCategory.OST_PipeCurves, false),
            ("Ducts", BuiltInCategory.OST_DuctCurves, false),
            ("Mechanical Equipment", BuiltInCategory.OST_MechanicalEquipment, false),
            ("Generic Models", BuiltInCategory.OST_GenericModel, false),
        };

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Document doc = commandData.Application.ActiveUIDocument.Document;
            var owner = new RevitWindowHandle(commandData.Application.MainWindowHandle);

            try
            {
                using var form = new Form
                {
                    Text = "Add Custom Parameter", Width = 400, Height = 470,
                    StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog,
                    MaximizeBox = false, MinimizeBox = false
                };
                var name = new TextBox { Left = 110, Top = 16, Width = 260 };
                var group = new TextBox { Left = 110, Top = 48, Width = 260, Text = "FentaRel" };
                var type = new ComboBox { Left = 110, Top = 80, Width = 260, DropDownStyle = ComboBoxStyle.DropDownList };
                type.Items.AddRange(DataTypes.Select(d => (object)d.Label).ToArray());
                type.SelectedIndex = 0;
                var cats = new CheckedListBox { Left = 16, Top = 138, Width = 354, Height = 230, CheckOnClick = true };
                foreach (var c in Categories) cats.Items.Add(c.Label, c.Checked);
                var add = new Button { Text = "Add", Left = 174, Top = 384, Width = 95, DialogResult = DialogResult.OK };
                var cancel = new Button { Text = "Cancel", Left = 275, Top = 384, Width = 95, DialogResult = DialogResult.Cancel };
                form.Controls.AddRange(new Control[]
                {
                    new Label { Text = "Name", Left = 16, Top = 19, Width = 90 }, name,
                    new Label { Text = "Group", Left = 16, Top = 51, Width = 90 }, group,
                    new Label { Text = "Data type", Left = 16, Top = 83, Width = 90 }, type,
                    new Label { Text = "Bind to categories", Left = 16, Top = 116, Width = 354 }, cats,
                    add, cancel
                });
                form.AcceptButton = add; form.CancelButton = cancel;
                if (form.ShowDialog(owner) != DialogResult.OK) return Result.Cancelled;

                var picked = cats.CheckedIndices.Cast<int>().Select(i => Categories[i].Category).ToList();
                if (picked.Count == 0)
                {
                    TaskDialog.Show("Add Custom Parameter", "Pick at least one category.");
                    return Result.Cancelled;
                }

                bool ok;
                string error;
                using (var t = new Transaction(doc, "Add Custom Parameter"))
                {
                    t.Start();
                    ok = new SpoolParameterService(commandData.Application.Application, doc)
                        .AddCustomParameter(name.Text, DataTypes[type.SelectedIndex].Type, picked, group.Text, "", out error);
                    if (ok) t.Commit(); else t.RollBack();
                }

                if (!ok)
                {
                    message = error;
                    return Result.Failed;
                }

                TaskDialog.Show("Add Custom Parameter",
                    $"'{name.Text.Trim()}' is bound to the picked categories.\n\nDefinition file: {SpoolParameterService.DefaultParamFilePath}");
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
