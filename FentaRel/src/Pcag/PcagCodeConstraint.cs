using Autodesk.Revit.DB;

namespace FentaRel.Pcag
{
    /// <summary>
    /// Code-compliance tag attached to a classification. A constraint does NOT change a tier's rank;
    /// it names the governing citation and may lock the element's position.
    /// </summary>
    public sealed class PcagCodeConstraint
    {
        public string Citation { get; set; }      // e.g. "IPC 2021 §704.1"
        public string Note { get; set; }          // human-readable reason
        /// <summary>
        /// When true, the element's position is locked; the tier's rank is unchanged either way.
        /// </summary>
        public bool LocksPosition { get; set; }   // hard-lock
    }
}
