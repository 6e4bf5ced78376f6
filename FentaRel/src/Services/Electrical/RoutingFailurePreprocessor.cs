/*
 * Collects the failure messages Revit raises while a transaction commits, so that a rolled-back
 * commit can be reported with Revit's own descriptions. Apply must run before Commit: it installs
 * a new instance on the transaction and returns it. During the commit Revit calls
 * PreprocessFailures, which fills Failures. CommitOrThrow, called on that same instance, then
 * turns any non-committed status into an exception that joins the recorded descriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace FentaRel.Services.Electrical;

internal sealed class RoutingFailurePreprocessor : IFailuresPreprocessor
{
    /// <summary>
    /// Never cleared, so entries build up across every PreprocessFailures call made on this
    /// instance.
    /// </summary>
    internal List<NativeFailure> Failures { get; } = new();

    internal sealed class NativeFailure
    {
        public string Severity { get; set; }
        public string DefinitionId { get; set; }
        public string Description { get; set; }
        public long[] ElementIds { get; set; }
    }

    internal void CommitOrThrow(Transaction transaction, string operation)
    {
        var status = transaction.Commit();
        // Any status other than Committed throws. Only non-empty descriptions are joined, so with
        // none recorded the message ends after the operation name.
        if (status != TransactionStatus.Committed)
            throw new InvalidOperationException($"Revit rolled back {operation}. " + string.Join("; ", Failures.Select(f => f.Description).Where(d => !string.IsNullOrEmpty(d))));
    }

    public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
    {
        var hasError = false;
        foreach (var failure in accessor.GetFailureMessages())
        {
            var severity = failure.GetSeverity();
            // Error and more severe messages set the flag. Messages skipped by the cap below still
            // count.
            hasError |= severity >= FailureSeverity.Error;
            // Caps the list at 128 entries; later messages are seen but not recorded.
            if (Failures.Count >= 128) continue;
            var diagnostic = new NativeFailure { Severity = severity.ToString() };
            // If any getter throws, the entry keeps the fields set before the failure, gets the
            // exception text as its description, and is still added.
            try { diagnostic.DefinitionId = failure.GetFailureDefinitionId().Guid.ToString(); diagnostic.Description = failure.GetDescriptionText(); diagnostic.ElementIds = failure.GetFailingElementIds().Select(id => id.Value).ToArray(); }
            catch (Exception ex) { diagnostic.Description = "Failure details unavailable: " + ex.Message; }
            Failures.Add(diagnostic);
        }
        // Warnings alone let the commit continue; any error hands the messages back to Revit's own
        // failure handling.
        return hasError ? FailureProcessingResult.WaitForUserInput : FailureProcessingResult.Continue;
    }

    internal static RoutingFailurePreprocessor Apply(Transaction transaction)
    {
        var preprocessor = new RoutingFailurePreprocessor();
        var options = transaction.GetFailureHandlingOptions();
        options.SetFailuresPreprocessor(preprocessor);
        // Clears the failure messages after a rollback and forces modal handling for this
        // transaction.
        options.SetClearAfterRollback(true);
        options.SetForcedModalHandling(true);
        transaction.SetFailureHandlingOptions(options);
        return preprocessor;
    }
}
