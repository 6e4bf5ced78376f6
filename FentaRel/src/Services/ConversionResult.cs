/*
 * Keeps conversion counts and error and warning messages, each tagged with its mapping, and turns
 * them into text. MergeFrom adds another result's counts, appends its messages after the ones
 * already held, and takes its log path when it has one. BuildSummary reads the totals and both
 * lists in the order the messages were added.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using FentaRel.Models;

namespace FentaRel.Services
{
    /// <summary>
    /// Totals, errors and warnings of converting mapped elements to fabrication parts; results of
    /// several mappings are merged into one.
    /// </summary>
    public class ConversionResult
    {
        private readonly List<(PartMapping Mapping, string Message)> _errors = new List<(PartMapping Mapping, string Message)>();
        private readonly List<(PartMapping Mapping, string Message)> _warnings = new List<(PartMapping Mapping, string Message)>();

        public int TotalConverted { get; set; }
        public int TotalFailed { get; set; }
        /// <summary>The conversion failure log of this session, when one was written.</summary>
        public string LogPath { get; set; }

        /// <summary>Mappings with at least one error.</summary>
        public int MappingsWithErrors => _errors.Select(e => e.Mapping).Distinct().Count();

        /// <summary>
        /// Each read copies the list, so a caller's snapshot does not change when more messages are
        /// added later.
        /// </summary>
        public IReadOnlyList<(PartMapping Mapping, string Message)> ErrorsSnapshot => _errors.ToList();
        public IReadOnlyList<(PartMapping Mapping, string Message)> WarningsSnapshot => _warnings.ToList();

        public void AddError(PartMapping mapping, string message) => _errors.Add((mapping, message));

        public void AddWarning(PartMapping mapping, string message) => _warnings.Add((mapping, message));

        public void MergeFrom(ConversionResult other)
        {
            if (other == null) return;
            TotalConverted += other.TotalConverted;
            TotalFailed += other.TotalFailed;
            _errors.AddRange(other._errors);
            _warnings.AddRange(other._warnings);
            // The last non-empty log path wins. If a result with a log path is followed by one
            // without, the earlier path stays.
            if (!string.IsNullOrEmpty(other.LogPath)) LogPath = other.LogPath;
        }

        /// <summary>One line of totals, then one line per error and warning.</summary>
        public string BuildSummary()
        {
            var sb = new StringBuilder();
            // For example, 3 converted, 1 failed and two errors on one mapping give "3 converted,
            // 1 failed, 1 mapping(s) with errors." followed by two Error lines.
            sb.Append(TotalConverted).Append(" converted");
            if (TotalFailed > 0) sb.Append(", ").Append(TotalFailed).Append(" failed");
            // Errors whose mapping is null are counted together as one mapping.
            if (_errors.Count > 0) sb.Append(", ").Append(MappingsWithErrors).Append(" mapping(s) with errors");
            sb.Append('.');
            foreach (var (mapping, message) in _errors)
                sb.AppendLine().Append("Error ").Append(Label(mapping)).Append(": ").Append(message);
            foreach (var (mapping, message) in _warnings)
                sb.AppendLine().Append("Warning ").Append(Label(mapping)).Append(": ").Append(message);
            return sb.ToString();
        }

        /// <summary>
        /// Errors and warnings may have no mapping, so null gets its own label.
        /// </summary>
        private static string Label(PartMapping m) => m == null ? "(no mapping)" : m.FamilyName + " / " + m.TypeName;
    }
}
