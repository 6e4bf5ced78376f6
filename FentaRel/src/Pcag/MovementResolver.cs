using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace FentaRel.Pcag
{
    /// <summary>
    /// The deterministic movement rule pack. Given two colliding runs it names
    /// the winner, the mover, and the exact rule citation. When the rule pack
    /// cannot decide (unknown class, both sides immovable or fixed equipment,
    /// both runs code-locked) it emits an escalation verdict instead of guessing.
    /// </summary>
    public sealed class MovementResolver
    {
        private readonly HierarchyClassifier _classifier;
        private readonly PcagHierarchyRulePack _pack;

        public MovementResolver(HierarchyClassifier classifier, PcagHierarchyRulePack pack)
        {
            _classifier = classifier ?? throw new ArgumentNullException(nameof(classifier));
            // A null pack falls back to the built-in defaults, so callers may omit it; a null
            // classifier has no fallback and throws.
            _pack = pack ?? PcagHierarchyRulePack.Default();
        }

        // ------------------------------------------------------------ pairwise

        /// <summary>Classify both sides, then resolve.</summary>
        public PcagMovementVerdict Resolve(PcagElementKey a, PcagElementKey b, string source)
        {
            // Returns null rather than a verdict when either side is missing or both keys name the
            // same element; there is no pair to resolve.
            if (a == null || b == null || a.Equals(b)) return null;
            return Resolve(_classifier.Classify(a), _classifier.Classify(b), source);
        }

        public PcagMovementVerdict Resolve(PcagHierarchyClass a, PcagHierarchyClass b, string source)
        {
            if (a == null || b == null) return null;
            // Two classes sharing one key are the same element; a null key on A skips this check
            // and the pair is still ranked.
            if (a.Key != null && a.Key.Equals(b.Key)) return null;

            var v = new PcagMovementVerdict
            {
                A = a, B = b,
                Source = source ?? "manual",
                UtcAt = DateTime.UtcNow,
            };

            // R1 — priority order is an absolute tier comparison.
            if (a.Immovable && b.Immovable)
            {
                // With keepMover false, Mover and Holder are cleared and RuleApplied becomes the
                // generic coordination id.
                Escalate(v, "both elements are structure/architecture — not an MEP movement decision", keepMover: false);
                return Post(v);
            }
            if (a.Immovable) { Decide(v, mover: b, holder: a, R.PriorityOrder, $"{a.Tier} has absolute priority — no MEP system overrides it"); return Post(v); }
            if (b.Immovable) { Decide(v, mover: a, holder: b, R.PriorityOrder, $"{b.Tier} has absolute priority — no MEP system overrides it"); return Post(v); }

            // R3 — fixed equipment holds position.
            if (a.IsFixedEquipment && b.IsFixedEquipment)
            {
                Escalate(v, "both sides are fixed equipment — equipment relocation is a coordination decision", keepMover: false);
                return Post(v);
            }
            if (a.IsFixedEquipment) { Decide(v, mover: b, holder: a, R.FixedEquipment, "fixed equipment holds position (" + a.ElementName + ")"); return Post(v); }
            if (b.IsFixedEquipment) { Decide(v, mover: a, holder: b, R.FixedEquipment, "fixed equipment holds position (" + b.ElementName + ")"); return Post(v); }

            // Unclassified elements cannot be ranked — escalate.
            if (a.Tier == PcagSystemTier.Unknown || b.Tier == PcagSystemTier.Unknown)
            {
                var unknown = a.Tier == PcagSystemTier.Unknown ? (a.CategoryName ?? a.ElementName ?? "?") : (b.CategoryName ?? b.ElementName ?? "?");
                Escalate(v, "unclassified element (" + unknown + ") — no deterministic rank; classify or resolve manually");
                return Post(v);
            }

            // R1 — order of priority: a lower-priority run reroutes around a higher one.
            if (a.Rank != b.Rank)
            {
                // Rank 1 outranks rank 3: with a.Rank 1 and b.Rank 3, b moves and a holds.
                var mover = a.Rank < b.Rank ? b : a; // numerically higher rank = lower priority
                var holder = a.Rank < b.Rank ? a : b;
                Decide(v, mover, holder, R.PriorityOrder, $"{mover.Tier} (rank {mover.Rank}) moves for {holder.Tier} (rank {holder.Rank})");
                return Post(v);
            }

            // R4 — branches move before mains, intra-class.
            if (a.Segment != b.Segment && a.Segment != PcagSegmentKind.Unknown && b.Segment != PcagSegmentKind.Unknown)
            {
                // Any other known segment kind counts as the main side here, so with no Branch on
                // side A, side B always moves.
                var mover = a.Segment == PcagSegmentKind.Branch ? a : b;
                var holder = ReferenceEquals(mover, a) ? b : a;
                Decide(v, mover, holder, R.BranchBeforeMain, $"branch moves before main within {a.Tier}");
                return Post(v);
            }

            // R2 — code-driven geometry holds its position; the other one moves.
            var aLocked = a.HasPositionLock;
            var bLocked = b.HasPositionLock;
            // Exactly one locked side decides; when both or neither are locked, the pair falls
            // through to least rework.
            if (aLocked != bLocked)
            {
                var holder = aLocked ? a : b;
                var mover = ReferenceEquals(holder, a) ? b : a;
                Decide(v, mover, holder, R.CodeDrivenGeometry, "code-driven geometry holds: " + FirstLockCitation(holder));
                return Post(v);
            }

            // R5 — least rework: the cheaper class-appropriate reroute moves.
            var least = LeastReworkMover(a, b);
            var greater = ReferenceEquals(least, a) ? b : a;
            Decide(v, least, greater, R.LeastRework, "least rework: " + Describe(least) + " reroutes cheaper than " + Describe(greater));
            if (aLocked && bLocked)
                Escalate(v, "both runs are code-locked (" + FirstLockCitation(a) + " vs " + FirstLockCitation(b) + ") — coordinator must pick the reroute", keepMover: true);
            return Post(v);
        }

        // ------------------------------------------------ post-convert detection

        /// <summary>
        /// Conflict scan over a finished run. Candidate pairs come from a sweep
        /// over the run's elements (Min.X sorted, active set pruned at
        /// overlap-feet). Pairs the run already knows about as a connector
        /// relationship are skipped, as are pairs on the same system.
        /// </summary>
        public PcagMovementScan ScanRun(PcagRun run)
        {
            var scan = new PcagMovementScan();
            if (run == null) return scan;
            var sw = System.Diagnostics.Stopwatch.StartNew();

            var graphPairs = new HashSet<string>();
            foreach (var e in run.Edges ?? new List<PcagEdge>())
                if (e?.From != null && e.To != null) graphPairs.Add(PairKey(e.From, e.To));

            var items = new List<PcagElementRecord>();
            foreach (var r in run.Elements ?? new List<PcagElementRecord>())
            {
                if (r?.Bbox == null || r.Key == null) continue;
                if (r.Category == BuiltInCategory.OST_DuctInsulations ||
                    r.Category == BuiltInCategory.OST_PipeInsulations) continue;
                items.Add(r);
            }
            // Sorting by Min.X lets the sweep drop any element whose Max.X is already behind the
            // current element.
            items.Sort((x, y) => x.Bbox.Min.X.CompareTo(y.Bbox.Min.X));

            // The same threshold is used for pruning and for the overlap test, so boxes touching
            // by less than this margin are never compared.
            var minOv = _pack.MinOverlapFeet;
            var active = new LinkedList<PcagElementRecord>();
            foreach (var p in items)
            {
                // prune everything that can no longer reach p on the X sweep
                var node = active.First;
                while (node != null)
                {
                    var next = node.Next;
                    // After the sort, a later p has a Min.X at least as large, so a node pruned
                    // here can never overlap anything later in the sweep.
                    if (node.Value.Bbox.Max.X < p.Bbox.Min.X + minOv) active.Remove(node);
                    node = next;
                }
                foreach (var q in active)
                {
                    // The cap counts emitted verdicts, not candidate pairs, and the outer loop
                    // also stops once Truncated is set.
                    if (scan.Verdicts.Count >= _pack.MaxConflictPairs) { scan.Truncated = true; break; }
                    if (!OverlapsEnough(p.Bbox, q.Bbox, minOv)) continue;
                    // Pairs joined by a connector edge are expected to touch; PairKey is
                    // order-independent, so the edge direction does not matter.
                    if (graphPairs.Contains(PairKey(p.Key, q.Key))) continue;
                    if (SameSystem(p, q)) continue; // converted co-tiered runs routed by design, not a conflict
                    scan.CandidatePairs++;

                    var a = _classifier.Classify(p.Key);
                    var b = _classifier.Classify(q.Key);
                    // unclassified elements and same-tier pairs on one named
                    // system are not reported as conflicts.
                    if (a.Tier == PcagSystemTier.Unknown || b.Tier == PcagSystemTier.Unknown) continue;
                    if (a.Tier == b.Tier && !string.IsNullOrEmpty(a.SystemName) &&
                        string.Equals(a.SystemName, b.SystemName, StringComparison.OrdinalIgnoreCase)) continue;
                    var v = Resolve(a, b, "pcag-scan");
                    if (v != null) scan.Verdicts.Add(v);
                }
                if (scan.Truncated) break;
                active.AddLast(p);
            }
            scan.ScanMs = sw.ElapsedMilliseconds;
            return scan;
        }

        // ------------------------------------------------ compliance integration

        /// <summary>
        /// Movement verdicts as the standard PcagVerdict rows the coordination
        /// report already understands. The verdict is attributed to the mover,
        /// or for an escalation to the first available side, with the other
        /// side named in the evidence.
        /// </summary>
        public static List<PcagVerdict> AsComplianceVerdicts(IEnumerable<PcagMovementVerdict> verdicts)
        {
            var outList = new List<PcagVerdict>();
            if (verdicts == null) return outList;
            foreach (var mv in verdicts)
            {
                if (mv == null) continue;
                // An escalation may have cleared Mover, so the row falls back to side A, or B when
                // A is null.
                var responder = mv.EscalationRequired
                    ? (mv.A ?? mv.B)
                    : (ReferenceEquals(mv.Mover, mv.A?.Key) ? mv.A : mv.B);
                var key = mv.Mover ?? responder?.Key;
                if (key == null) continue;
                // The holder's tier comes from whichever side's key equals Holder; for an
                // escalation, Holder may be null and "?" is shown.
                var holderTier = mv.Holder == null ? "?"
                               : mv.Holder.Equals(mv.A?.Key) ? mv.A.Tier.ToString()
                               : mv.B?.Tier.ToString();
                outList.Add(new PcagVerdict
                {
                    Element = key,
                    RuleId = "PCAG.HIERARCHY." + (mv.EscalationRequired ? "ESCALATE" : mv.RuleApplied),
                    CodeSection = "PCAG MEP System Hierarchy & Movement Rules",
                    Severity = mv.EscalationRequired ? PcagSeverity.Warn : PcagSeverity.Info,
                    Evidence = mv.EscalationRequired
                        ? mv.EscalationReason
                        : $"moves for {holderTier} — {mv.Citation}",
                    Discipline = "Coordination",
                    UtcAt = mv.UtcAt,
                });
            }
            return outList;
        }

        // ------------------------------------------------------------ internals

        private static class R
        {
            public const string PriorityOrder = "R1.PRIORITY_ORDER";
            public const string FixedEquipment = "R3.FIXED_EQUIPMENT";
            public const string CodeDrivenGeometry = "R2.CODE_DRIVEN_GEOMETRY";
            public const string BranchBeforeMain = "R4.BRANCH_BEFORE_MAIN";
            public const string LeastRework = "R5.LEAST_REWORK";
        }

        private static void Decide(PcagMovementVerdict v, PcagHierarchyClass mover, PcagHierarchyClass holder, string rule, string citation)
        {
            v.Mover = mover.Key;
            v.Holder = holder.Key;
            v.RuleApplied = rule;
            v.Citation = citation;
            // The estimated reroute cost is the mover's full length, not the length of the
            // overlap.
            v.RerouteCostFeet = mover.LengthFeet;
        }

        private void Escalate(PcagMovementVerdict v, string reason, bool keepMover = false)
        {
            if (!keepMover)
            {
                v.Mover = null;
                v.Holder = null;
                v.RuleApplied = "ESCALATE.COORDINATION";
            }
            v.EscalationRequired = true;
            v.EscalationReason = reason;
            // The first citation is kept; Escalate only fills Citation when Decide has not already
            // set one.
            if (v.Citation == null) v.Citation = reason;
        }

        /// <summary>
        /// Attach both sides' code constraints and flag code-locked motion for
        /// coordinator review — the deterministic motion still stands.
        /// </summary>
        private PcagMovementVerdict Post(PcagMovementVerdict v)
        {
            // The mover is found again by key equality, because Escalate may have cleared Mover;
            // in that case no lock check applies.
            var mover = v.Mover != null && v.Mover.Equals(v.A?.Key) ? v.A
                      : v.Mover != null && v.Mover.Equals(v.B?.Key) ? v.B : null;
            foreach (var side in new[] { v.A, v.B })
                if (side?.Constraints != null)
                    foreach (var c in side.Constraints)
                        if (c != null) v.RerouteConstraints.Add($"[{side.Tier}] {c.Citation} — {c.Note}");
            // A decision that moves a locked run is kept, but it is flagged; a reason that is
            // already set is not overwritten.
            if (mover != null && mover.HasPositionLock && !v.EscalationRequired)
            {
                v.EscalationRequired = true;
                v.EscalationReason = "mover is code-constrained (" + FirstLockCitation(mover) + ") — reroute needs coordinator sign-off";
            }
            return v;
        }

        private static PcagHierarchyClass LeastReworkMover(PcagHierarchyClass a, PcagHierarchyClass b)
        {
            // Lengths within 0.01 ft count as equal and fall through to the cross-size test; for
            // example, 12.004 and 12.010 are treated as a tie.
            if (Math.Abs(a.LengthFeet - b.LengthFeet) > 0.01)
                return a.LengthFeet < b.LengthFeet ? a : b;
            if (Math.Abs(a.CrossSizeInches - b.CrossSizeInches) > 0.01)
                return a.CrossSizeInches < b.CrossSizeInches ? a : b;
            // The final tie-break is deterministic: the higher ElementId moves, and a null id
            // counts as 0.
            return (a.Key?.ElementId?.Value ?? 0L) < (b.Key?.ElementId?.Value ?? 0L) ? b : a;
        }

        private static string FirstLockCitation(PcagHierarchyClass c)
        {
            if (c?.Constraints != null)
                foreach (var cons in c.Constraints)
                    if (cons != null && cons.LocksPosition) return cons.Citation;
            // Used when a side has constraints but none locks position, or has no constraints at
            // all.
            return "code constraint";
        }

        private static string Describe(PcagHierarchyClass c) =>
            $"{c.Tier}/{c.Segment} {c.LengthFeet:F1} ft";

        /// <summary>
        /// Same-link pairs that share a logical system, or fabrication parts
        /// that share a service, are there by design and are not conflicts.
        /// </summary>
        private static bool SameSystem(PcagElementRecord a, PcagElementRecord b)
        {
            var aLink = a.Key?.LinkInstanceId ?? ElementId.InvalidElementId;
            var bLink = b.Key?.LinkInstanceId ?? ElementId.InvalidElementId;
            // Elements in different links, or one linked and one host element, are never treated
            // as the same system.
            if (aLink != bLink) return false;
            if (a.LogicalSystem != null && a.LogicalSystem != ElementId.InvalidElementId &&
                a.LogicalSystem == b.LogicalSystem) return true;
            return a.IsFabricationPart && b.IsFabricationPart &&
                   a.ServiceId > 0 && a.ServiceId == b.ServiceId;
        }

        private static bool OverlapsEnough(BoundingBoxXYZ p, BoundingBoxXYZ q, double minOv)
        {
            double ox = Math.Min(p.Max.X, q.Max.X) - Math.Max(p.Min.X, q.Min.X);
            double oy = Math.Min(p.Max.Y, q.Max.Y) - Math.Max(p.Min.Y, q.Min.Y);
            double oz = Math.Min(p.Max.Z, q.Max.Z) - Math.Max(p.Min.Z, q.Min.Z);
            // All three axes must overlap by at least minOv; boxes that only touch fail whenever
            // minOv is greater than 0.
            return ox >= minOv && oy >= minOv && oz >= minOv;
        }

        private static string PairKey(PcagElementKey a, PcagElementKey b)
        {
            var ka = SideKey(a);
            var kb = SideKey(b);
            // Ordinal ordering makes (a,b) and (b,a) produce the same key, for example
            // "-1:5|-1:9".
            return string.CompareOrdinal(ka, kb) <= 0 ? ka + "|" + kb : kb + "|" + ka;
        }

        private static string SideKey(PcagElementKey k) =>
            (k.LinkInstanceId?.Value ?? -1L) + ":" + (k.ElementId?.Value ?? -1L);
    }
}
