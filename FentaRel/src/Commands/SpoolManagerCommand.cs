using System;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Helpers;
using FentaRel.UI;

namespace FentaRel.Commands
{
    /// <summary>
    /// Spool Manager launcher — opens the modeless Spool Manager form and wires its
    /// model-changing requests to an ExternalEvent so they run in a valid API context.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class SpoolManagerCommand : IExternalCommand
    {
        /// <summary>
        /// Show is modeless and returns at once, so the form outlives this command. Its model edits
        /// have to run later through the ExternalEvent, not in a transaction here.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message,
            ElementSet elements)
        {
            var uidoc = commandData.Application.ActiveUIDocument;
            var doc = uidoc.Document;

            try
            {
                var handler = new SpoolManagerHandler(doc, uidoc);
                // The event is created here, inside a valid API context, before the form can raise
                // it.
                var externalEvent = ExternalEvent.Create(handler);
                var form = new SpoolManagerForm(doc, handler, externalEvent);
                var owner = new RevitWindowHandle(commandData.Application.MainWindowHandle);
                form.Show(owner);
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
