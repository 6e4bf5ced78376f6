/*
 * Works out which members must join an export so that every group touched by the request goes out
 * whole. Plan indexes the source by Id, drops requested ids that are not in the source, and
 * collects the groups of the remaining ones case-insensitively. It then lists each unrequested
 * member that shares one of those groups as missing, and adds those members to the result when
 * includeCompleteGroups is set. A member with a blank group never pulls in other members.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaRel.Services
{
    internal sealed class BeaconScopeMember
    {
        internal long Id;
        internal string Group;
    }

    internal sealed class BeaconScopePlan
    {
        internal HashSet<long> Requested;
        internal HashSet<long> Included;
        // Internal names, not spool labels: one bucket reusing a number from an
        // older model must not unlock another bucket that holds different members.
        internal Dictionary<string, int> MissingGroups;
        // True when the request already covers every exportable member.
        internal bool Complete;

        internal int MissingCount
        {
            get { return MissingGroups.Values.Sum(); }
        }

        internal int AddedCount
        {
            get { return Included.Count - Requested.Count; }
        }

        /// <summary>
        /// This is zero when the missing members were included and equals MissingCount when they
        /// were not. For example, with 3 requested, 2 missing and 5 included, 2 are added and 0
        /// remain.
        /// </summary>
        internal int RemainingMissingCount
        {
            get { return MissingCount - AddedCount; }
        }
    }

    internal static class BeaconExportScope
    {
        internal static BeaconScopePlan Plan(
            IEnumerable<BeaconScopeMember> source,
            IEnumerable<long> requested,
            bool includeCompleteGroups)
        {
            // ToDictionary throws ArgumentException if two source members share an Id.
            var all = (source ?? Array.Empty<BeaconScopeMember>())
                .ToDictionary(x => x.Id);
            var selected = new HashSet<long>(
                (requested ?? Array.Empty<long>()).Where(all.ContainsKey));
            var groups = new HashSet<string>(
                selected.Select(id => all[id].Group)
                    .Where(x => !string.IsNullOrWhiteSpace(x)),
                StringComparer.OrdinalIgnoreCase);
            var missing = all.Values.Where(x =>
                !selected.Contains(x.Id) &&
                !string.IsNullOrWhiteSpace(x.Group) && groups.Contains(x.Group)).ToList();
            var included = new HashSet<long>(selected);
            if (includeCompleteGroups) included.UnionWith(missing.Select(x => x.Id));
            return new BeaconScopePlan
            {
                Requested = selected,
                Included = included,
                MissingGroups = missing.GroupBy(x => x.Group, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.Count(),
                                  StringComparer.OrdinalIgnoreCase),
                Complete = all.Count > 0 && included.Count == all.Count
            };
        }
    }
}
