using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace FentaRel.Services.Sheets
{
    /// <summary>
    /// Turns any failure message during a sheet change into a rollback and keeps the distinct
    /// descriptions joined in Message for reporting.
    /// </summary>
    internal sealed class SheetMutationFailurePreprocessor : IFailuresPreprocessor
    {
        public string Message { get; private set; }
        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
        {
            IList<FailureMessageAccessor> failures = accessor.GetFailureMessages();
            // With no failures the transaction continues and Message stays null.
            if (failures.Count == 0) return FailureProcessingResult.Continue;
            Message = string.Join(" ", failures.Select(message => message.GetDescriptionText()).Distinct());
            return FailureProcessingResult.ProceedWithRollBack;
        }
    }
}
