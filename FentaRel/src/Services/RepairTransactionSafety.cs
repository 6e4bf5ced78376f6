/*
 * Turns Revit TransactionStatus results into exceptions for the repair code: RequireStarted is for
 * the result of starting a transaction and RequireCommitted for the result of committing it. Each
 * throws RepairTransactionFailureException with the actual status in its message whenever the
 * status is not the expected one.
 */
using Autodesk.Revit.DB;

namespace FentaRel.Services
{
    internal static class RepairTransactionSafety
    {
        internal static void RequireStarted(TransactionStatus status)
        {
            if (status != TransactionStatus.Started)
                throw new RepairTransactionFailureException(
                    $"The repair transaction could not start ({status}).");
        }

        internal static void RequireCommitted(TransactionStatus status)
        {
            if (status != TransactionStatus.Committed)
                throw new RepairTransactionFailureException(
                    $"The repair was not committed ({status}). Review the Revit failure details.");
        }
    }

    /// <summary>
    /// It derives from InvalidOperationException, so handlers for that type also catch it.
    /// </summary>
    internal sealed class RepairTransactionFailureException : System.InvalidOperationException
    {
        internal RepairTransactionFailureException(string message) : base(message)
        {
        }
    }
}
