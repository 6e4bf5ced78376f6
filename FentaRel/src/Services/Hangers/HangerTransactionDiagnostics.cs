/*
 * Records the Revit failure messages raised while a hanger-placement transaction commits, then
 * logs them and, if the commit does not succeed, throws them. Apply attaches a new instance as the
 * transaction's failures preprocessor, so Revit calls PreprocessFailures during commit and each
 * message is added as a capped JSON record to the shared failures array. CommitOrThrow performs
 * the commit, stores its status and timing, logs a snapshot, and throws
 * HangerTransactionCommitException carrying that snapshot unless the status is Committed.
 * ErrorResult turns any error into a failure result, and RedactForRequestedHosts reduces a report
 * to the requested host IDs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Newtonsoft.Json.Linq;
using ArgumentNullException = System.ArgumentNullException;
using InvalidOperationException = System.InvalidOperationException;

namespace FentaRel.Services.Hangers
{
    /// <summary>
    /// Native Revit failure evidence for a mutating hanger-placement transaction.
    /// The retained collection is capped and its descriptions and element-ID
    /// arrays have explicit limits.  Descriptions and element IDs can be
    /// redacted down to the requested hosts before a report is returned.
    /// </summary>
    internal sealed class HangerTransactionDiagnostics : IFailuresPreprocessor
    {
        /// <summary>
        /// Caps how many failure records are kept; observations still counts every message,
        /// including those past the cap.
        /// </summary>
        internal const int MaxFailures = 32;
        internal const int MaxDescriptionCharacters = 1024;
        internal const int MaxElementIds = 32;

        /// <summary>
        /// PreprocessFailures writes this array and Snapshot and CommitOrThrow read it; Snapshot
        /// hands out deep clones, so changes to a returned report do not reach it.
        /// </summary>
        private readonly JArray failures = new JArray();
        private long observations;
        private bool truncated;
        /// <summary>
        /// Stays "NotAttempted" until CommitOrThrow runs, so a snapshot taken earlier shows that no
        /// commit was attempted.
        /// </summary>
        private string commitStatus = "NotAttempted";
        private double commitMilliseconds;
        private string nativeCaptureError;
        private string commitException;
        private int nativeCaptureErrorCount;

        internal static HangerTransactionDiagnostics Apply(Transaction transaction)
        {
            if (transaction == null) throw new ArgumentNullException(nameof(transaction));
            var diagnostics = new HangerTransactionDiagnostics();
            // SetFailuresPreprocessor returns the altered options, and they only take effect once
            // they are written back with SetFailureHandlingOptions.
            FailureHandlingOptions options = transaction.GetFailureHandlingOptions()
                .SetFailuresPreprocessor(diagnostics);
            transaction.SetFailureHandlingOptions(options);
            return diagnostics;
        }

        private static string Limit(string value, int maximum)
        {
            // A null value is returned as null. A 1500-character string with a maximum of 1024
            // keeps its first 1024 characters.
            return value != null && value.Length > maximum ? value.Substring(0, maximum) : value;
        }

        private static T Read<T>(Func<T> read, JObject detail, string field, T fallback)
        {
            // RegenerationFailedException is rethrown so it still reaches the caller. Any other
            // error is stored under captureErrors, up to 8 entries each cut to 256 characters, and
            // the fallback is returned.
            try { return read(); }
            catch (RegenerationFailedException) { throw; }
            catch (Exception exception)
            {
                JArray errors = detail["captureErrors"] as JArray;
                if (errors == null) detail["captureErrors"] = errors = new JArray();
                if (errors.Count < 8) errors.Add(field + ": " + Limit(exception.Message, 256));
                return fallback;
            }
        }

        private static void Ids(JObject detail, string field, Func<ICollection<ElementId>> read)
        {
            // A collection that cannot be read becomes an empty array. Null IDs are skipped and at
            // most 32 are kept. The Truncated flag compares the raw count, so 40 IDs give 32 kept
            // and true.
            var sourceIds = Read(read, detail, field, (ICollection<ElementId>)null);
            var values = new JArray(
                (sourceIds ?? Array.Empty<ElementId>())
                    .Where(id => id != null)
                    .Take(MaxElementIds)
                    .Select(id => id.Value));
            detail[field] = values;
            detail[field + "Truncated"] = sourceIds != null && sourceIds.Count > MaxElementIds;
        }

        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
        {
            IList<FailureMessageAccessor> messages;
            try
            {
                // A null accessor or a null list is thrown here so it is handled like any other
                // failure to read the messages.
                messages = accessor?.GetFailureMessages();
                if (messages == null)
                    throw new InvalidOperationException("The native failure collection is unavailable.");
            }
            catch (RegenerationFailedException) { throw; }
            catch (Exception exception)
            {
                // The error is counted and only the most recent one is kept. Returning Continue
                // means a failed capture never stops the commit.
                nativeCaptureErrorCount++;
                nativeCaptureError = Limit(exception.GetType().Name + ": " + exception.Message, 256);
                return FailureProcessingResult.Continue;
            }

            // Counted before the cap is checked, so this total can be larger than the number of
            // stored records.
            observations += messages.Count;
            foreach (FailureMessageAccessor message in messages)
            {
                // With 30 records already stored and 5 new messages, 2 are added and truncated
                // becomes true.
                if (failures.Count >= MaxFailures) { truncated = true; break; }
                var detail = new JObject();
                detail["severity"] = Read(() => message.GetSeverity().ToString(), detail, "severity", "Unknown");
                detail["definitionId"] = Read(
                    () => message.GetFailureDefinitionId().Guid.ToString(), detail, "definitionId", null);
                var description = Read(() => message.GetDescriptionText(), detail, "description", null);
                detail["description"] = Limit(description, MaxDescriptionCharacters);
                detail["descriptionTruncated"] = description != null &&
                    description.Length > MaxDescriptionCharacters;
                Ids(detail, "failingElementIds", message.GetFailingElementIds);
                Ids(detail, "additionalElementIds", message.GetAdditionalElementIds);
                failures.Add(detail);
            }
            // Continue lets Revit apply its normal handling. Messages are only recorded here,
            // never resolved or deleted.
            return FailureProcessingResult.Continue;
        }

        internal JObject Snapshot()
        {
            return new JObject {
                ["commitStatus"] = commitStatus,
                ["commitMilliseconds"] = commitMilliseconds,
                ["nativeFailureObservations"] = observations,
                ["nativeFailuresTruncated"] = truncated,
                ["nativeCaptureError"] = nativeCaptureError,
                ["nativeCaptureErrorCount"] = nativeCaptureErrorCount,
                ["commitException"] = commitException,
                ["nativeFailures"] = (JToken)failures.DeepClone(),
            };
        }

        internal static void RedactForRequestedHosts(
            JObject report, ISet<long> requestedHostIds, bool partialBatch)
        {
            // For a partial batch, exception text that covers the whole transaction is removed
            // from the report.
            if (partialBatch) { report.Remove("commitException"); report.Remove("nativeCaptureError"); }
            var failures = report["nativeFailures"] as JArray;
            if (failures == null) return;
            // These tags tell readers that failures cover the whole transaction while element IDs
            // are filtered to the requested hosts.
            report["nativeFailureScope"] = "whole-attempted-transaction";
            report["nativeFailureElementIdScope"] = "requested-host-identities-only";
            foreach (JObject failure in failures.OfType<JObject>())
            {
                // A whole-transaction message can name any nested or outside
                // element, regardless of whether it also contains this batch's
                // host identity.
                if (partialBatch)
                {
                    // For a partial batch every description is cleared, because its text may name
                    // elements outside the requested hosts.
                    failure["description"] = null;
                    failure["descriptionRedacted"] = true;
                    failure.Remove("captureErrors");
                }
                foreach (string field in new[] { "failingElementIds", "additionalElementIds" })
                {
                    // A missing field becomes an empty array with Redacted false. [5, 9, 12] with
                    // requested {9} gives [9] with Redacted true.
                    var values = failure[field] as JArray ?? new JArray();
                    var requested = values.Values<long>().Where(requestedHostIds.Contains).ToArray();
                    failure[field] = new JArray(requested);
                    failure[field + "Redacted"] = requested.Length != values.Count;
                }
            }
        }

        internal void CommitOrThrow(Transaction transaction, string operation)
        {
            if (transaction == null) throw new ArgumentNullException(nameof(transaction));
            var clock = Stopwatch.StartNew();
            Exception commitFailure = null;
            // Commit is what runs PreprocessFailures, so the failures array is already filled when
            // Snapshot is taken below.
            try { commitStatus = transaction.Commit().ToString(); }
            catch (RegenerationFailedException) { throw; }
            catch (Exception exception)
            {
                commitFailure = exception;
                commitException = Limit(exception.GetType().FullName + ": " + exception.Message, MaxDescriptionCharacters);
                // Reads the status after an exception. If that read also fails, a placeholder
                // status is stored instead.
                try { commitStatus = transaction.GetStatus().ToString(); }
                catch (RegenerationFailedException) { throw; }
                catch { commitStatus = "UnavailableAfterException"; }
            }
            finally { commitMilliseconds = clock.Elapsed.TotalMilliseconds; }

            // The snapshot is logged on every path, including a successful commit.
            JObject diagnostics = Snapshot();
            diagnostics["operation"] = operation;
            HangerTrace.Log("HANGER_TRANSACTION " + diagnostics.ToString(Newtonsoft.Json.Formatting.None));
            // Only counts as success when no exception was thrown and the status is Committed; any
            // other status, such as RolledBack, falls through to throw.
            if (commitFailure == null && commitStatus == TransactionStatus.Committed.ToString()) return;

            var reason = commitStatus == TransactionStatus.RolledBack.ToString()
                ? "Revit rolled back " + operation + "; no new hangers were kept."
                : "Revit did not commit " + operation + " (" + commitStatus + ").";
            // Up to three distinct non-blank descriptions are joined with " | " and cut to 1536
            // characters. The exception message is used only when no descriptions exist.
            var descriptions = failures.OfType<JObject>()
                .Select(f => (string)f["description"]).Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct().Take(3).ToList();
            if (descriptions.Count > 0) reason += " " + Limit(string.Join(" | ", descriptions), 1536);
            else if (commitFailure != null) reason += " " + Limit(commitFailure.Message, MaxDescriptionCharacters);
            throw new HangerTransactionCommitException(reason, diagnostics, commitFailure);
        }

        internal static JObject ErrorResult(Exception error)
        {
            // A commit exception's diagnostics, which are a clone, get the failure fields added.
            // Any other error starts from an empty object.
            JObject detail = error is HangerTransactionCommitException committed
                ? committed.Diagnostics : new JObject();
            detail["ok"] = false;
            detail["complete"] = false;
            detail["placed"] = 0;
            detail["error"] = error.Message;
            return detail;
        }
    }

    internal sealed class HangerTransactionCommitException : InvalidOperationException
    {
        private readonly JObject diagnostics;

        /// <summary>
        /// Deep clones are made both here and in the getter, so neither the caller's object nor
        /// later readers can change the stored diagnostics.
        /// </summary>
        internal HangerTransactionCommitException(string message, JObject values, Exception inner)
            : base(message, inner) => diagnostics = (JObject)values.DeepClone();

        internal JObject Diagnostics => (JObject)diagnostics.DeepClone();
    }
}
