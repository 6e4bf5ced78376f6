/*
 * Sorts requested pipe ids into eligible, already supported, and damaged, and decides whether
 * placement may go ahead. An id in both sets is reported only as damaged. When the whole selection
 * is required, any excluded id blocks placement. Otherwise only unsupported, undamaged ids become
 * eligible, and the exclusion reasons become an informational diagnostic.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaRel.Services.Hangers
{
    /// <summary>Pure preflight policy for rack placement. Existing support membership is never replaced by this tool.</summary>
    internal static class RackSupportSelection
    {
        internal sealed class Decision
        {
            internal bool CanPlace;
            internal string Diagnostic;
            internal HashSet<long> EligibleIds = new HashSet<long>();
        }

        internal static Decision Evaluate(IEnumerable<long> requested, ISet<long> supported, ISet<long> damaged, bool requireWholeSelection)
        {
            // Duplicates are removed and ids sorted, so the diagnostic lists each id once in
            // ascending order.
            var ids = requested.Distinct().OrderBy(id => id).ToList();
            var damagedIds = ids.Where(id => damaged.Contains(id)).ToList();
            var supportedIds = ids.Where(id => supported.Contains(id) && !damaged.Contains(id)).ToList();
            var decision = new Decision();
            var reasons = new List<string>();
            if (supportedIds.Count > 0) reasons.Add("Preserved " + supportedIds.Count + " already-supported pipe(s): " + Format(supportedIds) + ". Their existing support spacing and condition were not revalidated.");
            if (damagedIds.Count > 0) reasons.Add("Preserved " + damagedIds.Count + " pipe(s) with damaged or incomplete shared-support membership: " + Format(damagedIds) + ". Review those existing components before placing more supports.");
            // In whole-selection mode, CanPlace stays false and EligibleIds stays empty.
            if (requireWholeSelection && reasons.Count > 0)
            {
                decision.Diagnostic = "No rack was placed. The manual selection was kept unchanged. " + string.Join(" ", reasons);
                return decision;
            }
            decision.EligibleIds.UnionWith(ids.Where(id => !supported.Contains(id) && !damaged.Contains(id)));
            // An empty request, or one where every id is excluded, gives CanPlace false.
            // Diagnostic is null only when nothing was excluded.
            decision.CanPlace = decision.EligibleIds.Count > 0;
            decision.Diagnostic = reasons.Count > 0 ? string.Join(" ", reasons) : null;
            return decision;
        }

        /// <summary>
        /// Lists at most eight ids; for example, 11 ids print the first eight followed by " (and 3
        /// more)".
        /// </summary>
        private static string Format(IList<long> ids) { return string.Join(", ", ids.Take(8)) + (ids.Count > 8 ? " (and " + (ids.Count - 8) + " more)" : ""); }
    }
}
