/*
 * Opens DuctulatorForm as a modal dialog and returns Succeeded once it closes, whatever the user
 * chose; the read-only transaction mode means the command cannot start model-changing
 * transactions.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.UI;

namespace FentaRel.Commands
{
    [Transaction(TransactionMode.ReadOnly)]
    [Regeneration(RegenerationOption.Manual)]
    public class DuctulatorCommand : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            using var form = new DuctulatorForm();
            form.ShowDialog();
            return Result.Succeeded;
        }
    }
}
