/* PcagHierarchyClass.cs — the graded hierarchy class + the movement verdict.
 *
 * A hierarchy class is the per-element unit: an element's PcagElementKey, its tier, its 1-based
 * move-priority rank, its segment ancestry, its trade specialty, fixed-equipment / immovable flags
 * and any code constraints.
 *
 * A movement verdict names which rule fired, cites the standard, lists what a reroute must do, and
 * is keyed on stable ElementKeys.
 *
 * Nothing in this file calls an API, resolves an element, or loads Revit.dll; ClashPoint is only
 * an XYZ type reference for the renderer.
 */

using System;
using System.Collections.Generic;

namespace FentaRel.Pcag
{
    /// <summary>
    /// The hierarchy class of one element — the per-element unit the movement rules are graded on.
    /// The verdict helpers match classes back to the inputs by ElementKey equality, never by reference.
    /// </summary>
    public sealed class PcagHierarchyClass
    {
        /// <summary>The element this class grades.</summary>
        public PcagElementKey Key { get; set; }

        /// <summary>The element's tier.</summary>
        public PcagSystemTier Tier { get; set; }

        /// <summary>The 1-based move-priority rank (1 = MOVES FIRST).</summary>
        public int Rank { get; set; }

        /// <summary>The MEP segment ancestry.</summary>
        public PcagSegmentKind Segment { get; set; }

        /// <summary>The owning trade's specialty, or Unknown.</summary>
        public PcagSpecialtyKind Specialty { get; set; }

        /// <summary>A fixed plant item — never a moveable segment.</summary>
        public bool IsFixedEquipment { get; set; }

        /// <summary>Cannot move at all — an absolute lock on position.</summary>
        public bool Immovable { get; set; }

        /// <summary>What produced those two classifications.</summary>
        public string Evidence { get; set; }

        /// <summary>
        /// Display names copied onto the class so ToRow can report a pair without resolving either
        /// element again.
        /// </summary>
        public string ElementName { get; set; }
        public string SystemName { get; set; }
        public string CategoryName { get; set; }

        /// <summary>Run length in Revit feet (0 if not a duct/pipe run).</summary>
        public double LengthFeet { get; set; }

        /// <summary>Largest cross-section in inches (0 if unknown).</summary>
        public double CrossSizeInches { get; set; }

        /// <summary>Code constraints attached to the element.</summary>
        public List<PcagCodeConstraint> Constraints { get; set; } = new List<PcagCodeConstraint>();

        /// <summary>True when any attached constraint locks the element's position.</summary>
        public bool HasPositionLock
        {
            get
            {
                // A null list (for example one left null by a deserializer) counts as no lock
                // rather than throwing.
                if (Constraints == null) return false;
                // Any one locking constraint is enough; null entries in the list are skipped.
                foreach (var c in Constraints) { if (c != null && c.LocksPosition) return true; }
                return false;
            }
        }
    }

    /// <summary>
    /// ONE movement verdict: of a colliding pair, which element must move, which rule forced it,
    /// the reroute constraints, and whether a human must decide.
    /// </summary>
    public sealed class PcagMovementVerdict
    {
        /// <summary>One side of the pair.</summary>
        public PcagHierarchyClass A { get; set; }
        /// <summary>The other side of the pair.</summary>
        public PcagHierarchyClass B { get; set; }

        /// <summary>The element that must move, by stable key.</summary>
        public PcagElementKey Mover { get; set; }

        /// <summary>The element held in place / rerouted around.</summary>
        public PcagElementKey Holder { get; set; }

        /// <summary>The rule that determined which element must move.</summary>
        public string RuleApplied { get; set; }

        /// <summary>The governing standard for the verdict.</summary>
        public string Citation { get; set; }

        /// <summary>True when a human must decide.</summary>
        public bool EscalationRequired { get; set; }

        /// <summary>The human-readable reason an escalation fired.</summary>
        public string EscalationReason { get; set; }

        /// <summary>Reroute cost, in feet.</summary>
        public double RerouteCostFeet { get; set; }

        /// <summary>
        /// Which classes must NOT be moved BY the reroute — the engineer's constraint handed forward.
        /// </summary>
        public List<string> RerouteConstraints { get; set; } = new List<string>();

        /// <summary>Which path produced this verdict.</summary>
        public string Source { get; set; }

        /// <summary>The geometric clash point, for the viewer to zoom to.</summary>
        public Autodesk.Revit.DB.XYZ ClashPoint { get; set; }

        /// <summary>When this verdict was produced, UTC.</summary>
        public DateTime UtcAt { get; set; }

        // ---------------------------------------------------------------- helpers

        /// <summary>The mover's hierarchy class, matched back by ElementKey equality; null if neither side is the mover.</summary>
        public PcagHierarchyClass MoverClass()
        {
            // The verdict is matched by key equality, so A and B may be fresh copies of the graded
            // classes and still resolve.
            if (Mover == null) return null;
            // A is tested first, so when both sides carry an equal key the mover always resolves
            // to A.
            if (A != null && A.Key != null && Mover.Equals(A.Key)) return A;
            if (B != null && B.Key != null && Mover.Equals(B.Key)) return B;
            return null;
        }

        /// <summary>The holder's hierarchy class, matched back by ElementKey equality; null if neither side is the holder.</summary>
        public PcagHierarchyClass HolderClass()
        {
            // Same matching as MoverClass; if Mover and Holder hold equal keys both helpers return
            // the same side.
            if (Holder == null) return null;
            if (A != null && A.Key != null && Holder.Equals(A.Key)) return A;
            if (B != null && B.Key != null && Holder.Equals(B.Key)) return B;
            return null;
        }

        /// <summary>
        /// The verdict as a row-shaped dictionary. Element ids are 0 when missing; a null ref stays null.
        /// </summary>
        public Dictionary<string, object> ToRow()
        {
            // Either lookup may be null when the stored key matches neither side; every row field
            // below tolerates that.
            var mover = MoverClass();
            var holder = HolderClass();
            string specialty = null;
            // The mover's specialty wins; the holder's is used only when the mover's is Unknown,
            // and the field stays null when both are Unknown.
            if (mover != null && mover.Specialty != PcagSpecialtyKind.None) specialty = mover.Specialty.ToString();
            else if (holder != null && holder.Specialty != PcagSpecialtyKind.None) specialty = holder.Specialty.ToString();
            // Id fields fall back to 0L, boxed as long like the real value, so the column type
            // stays the same across rows; text fields stay null.
            return new Dictionary<string, object>
            {
                ["mover"]            = Mover == null ? null : Mover.ToString(),
                ["moverId"]          = mover != null && mover.Key != null && mover.Key.ElementId != null ? (object)mover.Key.ElementId.Value : 0L,
                ["moverTier"]        = mover == null ? null : mover.Tier.ToString(),
                ["moverSegment"]     = mover == null ? null : mover.Segment.ToString(),
                ["moverName"]        = mover == null ? null : mover.ElementName,
                ["moverSystem"]      = mover == null ? null : mover.SystemName,
                ["holder"]           = Holder == null ? null : Holder.ToString(),
                ["holderId"]         = holder != null && holder.Key != null && holder.Key.ElementId != null ? (object)holder.Key.ElementId.Value : 0L,
                ["holderTier"]       = holder == null ? null : holder.Tier.ToString(),
                ["holderSegment"]    = holder == null ? null : holder.Segment.ToString(),
                ["holderName"]       = holder == null ? null : holder.ElementName,
                ["holderSystem"]     = holder == null ? null : holder.SystemName,
                ["rule"]             = RuleApplied,
                ["citation"]         = Citation,
                ["escalate"]         = EscalationRequired,
                ["escalationReason"] = EscalationReason,
                ["constraints"]      = RerouteConstraints,
                ["specialty"]        = specialty,
                ["source"]           = Source,
                ["utcAt"]            = UtcAt,
                ["aId"]              = A != null && A.Key != null && A.Key.ElementId != null ? (object)A.Key.ElementId.Value : 0L,
                ["aName"]            = A == null ? null : A.ElementName,
                ["aTier"]            = A == null ? null : A.Tier.ToString(),
                ["bId"]              = B != null && B.Key != null && B.Key.ElementId != null ? (object)B.Key.ElementId.Value : 0L,
                ["bName"]            = B == null ? null : B.ElementName,
                ["bTier"]            = B == null ? null : B.Tier.ToString()
            };
        }
    }

    /// <summary>The discipline-wide movement scan — every collision pair graded.</summary>
    public sealed class PcagMovementScan
    {
        /// <summary>The verdicts, one per graded collision pair.</summary>
        public List<PcagMovementVerdict> Verdicts { get; set; } = new List<PcagMovementVerdict>();

        /// <summary>How many cross-discipline pairs were graded.</summary>
        public int CandidatePairs { get; set; }

        /// <summary>True when the scan stopped early at the grading cap.</summary>
        public bool Truncated { get; set; }

        /// <summary>Wall-clock scan time, for the run evidence.</summary>
        public long ScanMs { get; set; }
    }
}
