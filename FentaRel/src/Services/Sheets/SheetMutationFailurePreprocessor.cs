/*
 * Collects the failure messages raised while a transaction commits and, when there are any, rolls
 * the whole transaction back instead of letting them through. Message then holds the distinct
 * description texts joined by spaces; it stays null when nothing failed.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Fabrication;

namespace FentaRel.Services.Sheets
{
    internal sealed class SheetMutationFailurePreprocessor : IFailuresPreprocessor
    {
        public string Message { get; private set; }
        /// <summary>Exact part numbering compares every field but the item number itself.</summary>
        internal static readonly IList<FabricationPartCompareType> ExactPartNumberingIgnoredFields =
            new[] { FabricationPartCompareType.ItemNumber };
        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
        {
            IList<FailureMessageAccessor> failures = accessor.GetFailureMessages();
            if (failures.Count == 0) return FailureProcessingResult.Continue;
            Message = string.Join(" ", failures.Select(message => message.GetDescriptionText()).Distinct());
            return FailureProcessingResult.ProceedWithRollBack;
        }
    }
}
