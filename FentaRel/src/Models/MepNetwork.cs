/*
 * Groups MepRuns that share a network and system id, and answers questions across all their nodes.
 * It holds no state beyond the list given at construction, and a null list becomes empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace FentaRel.Models {
    public sealed class MepNetwork {
        public Guid NetworkGuid { get; }
        public Guid SystemGuid { get; }
        public IList<MepRun> Runs { get; }

        public MepNetwork(Guid networkGuid, Guid systemGuid, IList<MepRun> runs) {
            NetworkGuid = networkGuid;
            SystemGuid = systemGuid;
            Runs = runs ?? new List<MepRun>();
        }

        public int NodeCount => Runs.Sum(r => r.Count);

        public IEnumerable<MepNode> AllNodes => Runs.SelectMany(r => r.Nodes);

        public MepRun GetRunFor(MepNode node) {
            if (node == null) return null;
            // Matches on NodeGuid rather than on object identity, and returns the first run
            // holding that guid, or null.
            return Runs.FirstOrDefault(r => r.Nodes.Any(n => n.NodeGuid == node.NodeGuid));
        }

        /// <summary>
        /// Each guid is shortened to its first eight characters.
        /// </summary>
        public override string ToString() =>
            $"MepNetwork[network={NetworkGuid.ToString().Substring(0, 8)} " +
            $"system={SystemGuid.ToString().Substring(0, 8)} " +
            $"runs={Runs.Count} nodes={NodeCount}]";
    }
}
