using System.Collections.Generic;

namespace FentaRel.Models
{
    /// <summary>
    /// Outcome of downloading the missing families, one line per family type.
    /// </summary>
    public class DownloadResult
    {
        public List<string> Downloaded { get; } = new List<string>();
        public List<string> AlreadyAvailable { get; } = new List<string>();
        /// <summary>Types with no direct download: the manufacturer's page to fetch them from.</summary>
        public List<string> NeedsBrowser { get; } = new List<string>();
        public List<string> Failed { get; } = new List<string>();
    }
}
