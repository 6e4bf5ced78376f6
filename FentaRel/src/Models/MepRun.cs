/*
 * An ordered list of nodes that share a run, network and system id, with filtered views by role.
 * The first and last entries are treated as the run's ends. The role views are lazy queries, so
 * they reflect changes to Nodes made after construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaRel.Models {
    public sealed class MepRun {
        public Guid RunGuid { get; }
        public Guid NetworkGuid { get; }
        public Guid SystemGuid { get; }
        public IList<MepNode> Nodes { get; }

        public MepRun(Guid runGuid, Guid networkGuid, Guid systemGuid, IList<MepNode> nodes) {
            RunGuid = runGuid;
            NetworkGuid = networkGuid;
            SystemGuid = systemGuid;
            Nodes = nodes ?? new List<MepNode>();
        }

        /// <summary>
        /// Both ends are null on an empty run. A one-node run has the same node at both ends.
        /// </summary>
        public MepNode StartNode => Nodes.Count > 0 ? Nodes[0] : null;
        public MepNode EndNode => Nodes.Count > 0 ? Nodes[Nodes.Count - 1] : null;

        public IEnumerable<MepNode> Straights =>
            Nodes.Where(n => n.Role == NodeRole.Straight);

        /// <summary>
        /// Elbows, tees, crosses, reducers and transitions count as fittings. Couplings, hangers
        /// and taps each have their own view below.
        /// </summary>
        public IEnumerable<MepNode> Fittings =>
            Nodes.Where(n => n.Role == NodeRole.Elbow ||
                             n.Role == NodeRole.Tee   ||
                             n.Role == NodeRole.Cross ||
                             n.Role == NodeRole.Reducer ||
                             n.Role == NodeRole.Transition);

        public IEnumerable<MepNode> Couplings =>
            Nodes.Where(n => n.Role == NodeRole.Coupling);

        public IEnumerable<MepNode> Hangers =>
            Nodes.Where(n => n.Role == NodeRole.Hanger);

        public IEnumerable<MepNode> Taps =>
            Nodes.Where(n => n.Role == NodeRole.Tap);

        public int Count => Nodes.Count;

        public override string ToString() =>
            $"MepRun[run={RunGuid.ToString().Substring(0, 8)} " +
            $"system={SystemGuid.ToString().Substring(0, 8)} " +
            $"nodes={Nodes.Count}]";
    }
}
