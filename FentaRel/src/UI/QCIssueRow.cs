using FentaRel.Models;

namespace FentaRel.UI
{
    /// <summary>Row shape for the QC issues DataGrid — flattens the model for binding/markup brevity.</summary>
    public class QCIssueRow
    {
        public QCIssue Issue { get; }
        /// <summary>
        /// Enums are turned into strings so the grid shows their names.
        /// </summary>
        public string Severity => Issue.Severity.ToString();
        public string Type => Issue.IssueType.ToString();
        /// <summary>
        /// A missing element id shows as 0; the value is cast to int, so an id beyond the int range
        /// wraps.
        /// </summary>
        public int ElementId => (int)(Issue.ElementId?.Value ?? 0);
        public string Description => Issue.Description;
        public string Suggestion => Issue.Suggestion;
        public bool CanAutoFix => Issue.CanAutoFix;
        public bool Fixed => Issue.IsFixed;

        public QCIssueRow(QCIssue issue) { Issue = issue; }
    }
}
