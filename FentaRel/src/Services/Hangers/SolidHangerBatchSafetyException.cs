using System;
using FentaRel.Models;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
namespace FentaRel.Services.Hangers
{
    /// <summary>Fail-closed failure in the batch safety contract (bad placement validation, metadata write, or rollback).</summary>
    internal sealed class SolidHangerBatchSafetyException : InvalidOperationException
    {
        /// <summary>
        /// The type marks these failures as batch-safety stops so callers can catch them apart from
        /// other InvalidOperationExceptions.
        /// </summary>
        internal SolidHangerBatchSafetyException(string message, Exception inner = null) : base(message, inner) { }
    }
}
