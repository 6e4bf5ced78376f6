/*
 * A plain data record for one quality-control finding: which element, what kind and how severe,
 * the message and advice, and the auto-fix state.
 */
using Autodesk.Revit.DB;

namespace FentaRel.Models
{
    /// <summary>
    /// One finding of a quality-control check.
    /// </summary>
    public class QCIssue
    {
        public QCIssueType IssueType { get; set; }
        public QCSeverity Severity { get; set; }
        public ElementId ElementId { get; set; }
        public string Description { get; set; }
        public string Suggestion { get; set; }
        public bool CanAutoFix { get; set; }
        public bool IsFixed { get; set; }
    }
}
