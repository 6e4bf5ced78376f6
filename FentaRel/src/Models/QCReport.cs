using System.Collections.Generic;

namespace FentaRel.Models
{
    /// <summary>
    /// The findings of one quality-control run, in the order the checks added them.
    /// </summary>
    public class QCReport
    {
        public List<QCIssue> Issues { get; } = new List<QCIssue>();
    }
}
