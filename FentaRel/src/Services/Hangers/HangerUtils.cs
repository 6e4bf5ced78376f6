using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using DB = Autodesk.Revit.DB;

namespace FentaRel.Services.Hangers
{
    // Solid hangers: editability + failure handling for solid hanger creation
    //
    // Worksharing: Revit only lets you change an element you own or one that
    // nobody has checked out. `Editable` answers "can I put my pen on this?".
    // `Free` is the stricter check that the element is already checked out by
    // the current user.
    internal static class SolidHangerWorksharing
    {
        internal static bool Editable(Document doc, ElementId id)
        {
            // A null document, null or invalid id, or non-workshared document always counts as
            // editable.
            if (doc == null || id == null || id == ElementId.InvalidElementId || !doc.IsWorkshared)
                return true; // not workshared: nobody to ask
            if (WorksharingUtils.GetCheckoutStatus(doc, id) == CheckoutStatus.OwnedByOtherUser)
                return false;
            // DeletedInCentral: someone removed it centrally after we read this document.
            ModelUpdatesStatus status = WorksharingUtils.GetModelUpdatesStatus(doc, id);
            // UpdatedInCentral also returns false: the local copy is stale and must be reloaded
            // before it can be changed.
            return status != ModelUpdatesStatus.DeletedInCentral && status != ModelUpdatesStatus.UpdatedInCentral;
        }

        /// <summary>
        /// True when the document is not workshared, or when the element is valid and
        /// already checked out by the current user (CheckoutStatus.OwnedByCurrentUser).
        /// </summary>
        internal static bool Free(Document doc, ElementId id)
        {
            if (doc == null || !doc.IsWorkshared)
                return true;
            // Unlike Editable, a null or invalid id is not free in a workshared document.
            return id != null
                && id != ElementId.InvalidElementId
                && WorksharingUtils.GetCheckoutStatus(doc, id) == CheckoutStatus.OwnedByCurrentUser;
        }
    }

    /// <summary>
    /// Rolls a transaction back without the Revit error dialog. Warnings are left alone and the transaction continues;
    /// any error makes the transaction roll back. Failing elements and message text are collected for the response
    /// instead of being lost with the dialog.
    /// </summary>
    internal sealed class SolidHangerQuietRollback : IFailuresPreprocessor
    {
        /// <summary>
        /// Ids are stored as their long values, so duplicates across messages are kept once.
        /// </summary>
        internal readonly HashSet<long> FailingIds = new HashSet<long>();
        internal readonly List<string> Messages = new List<string>();

        /// <summary>
        /// Install before the transaction commits; the returned handler holds the ids and messages
        /// after a rollback.
        /// </summary>
        internal static SolidHangerQuietRollback Apply(Transaction transaction)
        {
            SolidHangerQuietRollback handler = new SolidHangerQuietRollback();
            FailureHandlingOptions options = transaction.GetFailureHandlingOptions();
            transaction.SetFailureHandlingOptions(options.SetFailuresPreprocessor(handler).SetClearAfterRollback(true));
            return handler;
        }

        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
        {
            bool hasError = false;
            foreach (FailureMessageAccessor fma in accessor.GetFailureMessages())
            {
                // Warnings are skipped so they neither trigger a rollback nor appear among the
                // failing ids or messages.
                if (fma.GetSeverity() == FailureSeverity.Warning)
                    continue;
                hasError = true;
                foreach (ElementId id in fma.GetFailingElementIds())
                    FailingIds.Add(id.Value);
                string text = fma.GetDescriptionText();
                // At most three distinct, non-blank messages are kept, so a long failure list
                // gives a short response; failing ids are still all collected.
                if (!string.IsNullOrWhiteSpace(text) && Messages.Count < 3 && !Messages.Contains(text))
                    Messages.Add(text);
            }
            // With only warnings the transaction goes on and the collected sets stay empty.
            if (!hasError)
                return FailureProcessingResult.Continue;
            FailureHandlingOptions options = accessor.GetFailureHandlingOptions();
            // Setting clear-after-rollback on the accessor as well keeps the rolled-back failures
            // from being shown as a dialog.
            options.SetClearAfterRollback(true);
            accessor.SetFailureHandlingOptions(options);
            return FailureProcessingResult.ProceedWithRollBack;
        }
    }

    /// <summary>
    /// Thrown when a trapeze clearance cannot be met. It derives from InvalidOperationException so existing
    /// catches of that type still handle it.
    /// </summary>
    internal sealed class TrapezeClearanceException : InvalidOperationException
    {
        public TrapezeClearanceException(string message) : base(message) { }
    }
}
