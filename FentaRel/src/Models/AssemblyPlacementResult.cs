/*
 * Records the outcome of placing a pipe assembly: ids of placed elements, counts of connections
 * and size-mismatch warnings, and a summary.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace FentaRel.Models
{
    /// <summary>
    /// Outcome of placing a PipeAssembly.
    /// </summary>
    public class AssemblyPlacementResult
    {
        /// <summary>
        /// Get-only and created empty, so callers add ids to this list.
        /// </summary>
        public List<ElementId> PlacedElementIds { get; } = new List<ElementId>();
        public int ConnectionsMade { get; set; }
        public int SizeMismatchWarnings { get; set; }
        public string Summary { get; set; }
    }
}
